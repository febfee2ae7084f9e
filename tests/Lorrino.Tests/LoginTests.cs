/*
 * Confirms that LoginViewModel refuses an empty email or a whitespace-only password on its own,
 * without ever contacting the backend.
 */
using System.Net;
using System.Net.Sockets;
using Lorrino.Services;
using Lorrino.ViewModels;

namespace Lorrino.Tests;

[Collection("backend")]
public class LoginTests
{
    [Theory]
    [InlineData("", "heslo")]
    [InlineData("jana@firma.cz", "   ")]
    public async Task EmptyEmailOrPasswordIsRefusedWithoutARequest(string email, string password)
    {
        // Port 0 lets the OS pick a free port; pointing LORRINO_BACKEND_URL at this listener means
        // any request would show up as a pending connection.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable("LORRINO_BACKEND_URL", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        var vm = new LoginViewModel(new AuthService()) { Email = email, Password = password };

        vm.SubmitCommand.Execute(null);
        // The pause gives a wrongly sent request time to arrive before Pending is checked.
        await Task.Delay(300, TestContext.Current.CancellationToken);

        Assert.Equal("Vyplň email i heslo.", vm.ErrorMessage);
        Assert.False(vm.IsBusy);
        Assert.False(listener.Pending());
    }
}
