using System.Net.Http.Headers;
using System.Net.Http.Json;
using Lorrino.Models;
using Lorrino.Services;
using Lorrino.ViewModels;

namespace Lorrino.Tests;

[Collection("backend")]
public sealed class BackendTests : IDisposable
{
    private const string Email = "jana@firma.cz";
    private const string Password = "tajne-heslo-1";
    private readonly BackendServer _server = new();

    public BackendTests() => Environment.SetEnvironmentVariable("LORRINO_BACKEND_URL", _server.Url);

    public void Dispose() => _server.Dispose();

    private static async Task<LicenseInfo?> SubmitAsync(LoginViewModel vm)
    {
        LicenseInfo? signedIn = null;
        vm.Authenticated += license => signedIn = license;
        vm.SubmitCommand.Execute(null);
        for (var waited = 0; vm.IsBusy && waited < 10_000; waited += 20)
            await Task.Delay(20, TestContext.Current.CancellationToken);
        return signedIn;
    }

    private static async Task<string> RegisterAsync(AuthService auth) =>
        (await auth.RegisterAsync(Email, Password)).SessionToken;

    [Fact]
    public async Task RegisteredAccountSignsInAndWrongPasswordShowsServerText()
    {
        var registered = await SubmitAsync(new LoginViewModel(new AuthService())
            { IsRegisterMode = true, Email = Email, Password = Password });
        Assert.Equal(Email, registered?.Email);

        var login = new LoginViewModel(new AuthService()) { Email = Email, Password = Password };
        var signedIn = await SubmitAsync(login);
        Assert.Equal(Email, signedIn?.Email);
        Assert.NotEqual(registered!.SessionToken, signedIn!.SessionToken);
        Assert.Equal("", login.Password);

        var wrong = new LoginViewModel(new AuthService()) { Email = Email, Password = "jine-heslo" };
        Assert.Null(await SubmitAsync(wrong));
        Assert.Equal("Špatný e-mail nebo heslo.", wrong.ErrorMessage);
        Assert.Equal("jine-heslo", wrong.Password);
    }

    [Fact]
    public async Task NewAccountHasFreeActiveLicenceWithLimitsPricesAndNoGates()
    {
        var auth = new AuthService();
        var token = await RegisterAsync(auth);

        var license = await auth.GetMeAsync(token);
        Assert.Equal(("free", "active", (DateTime?)null), (license.Tier, license.Status, license.ExpiresAt));
        Assert.Equal("free", license.GateLevel);
        Assert.False(license.IsPremium);

        var limits = await auth.GetLimitsAsync(token);
        Assert.Equal("free", limits!.Level);
        Assert.Equal(new AuthService.PlanLimits(1, 1, 25, 7), limits.Limits);
        Assert.Equal(new[] { "free", "fulltime", "premium" }, limits.Plans.Keys.Order());
        var prices = await auth.GetPricesAsync(token);
        Assert.All(new[] { "monthly", "halfyear", "yearly", "fulltime" }, plan => Assert.True(prices![plan] > 0));
        Assert.Empty(await auth.GetEntitlementsAsync(token));
        Assert.Empty(await auth.GetFeatureGatesAsync(token));
        var features = await auth.GetGlobalFeaturesAsync(token);
        Assert.Contains("agent_runs", features.Keys);
        Assert.All(features.Values, enabled => Assert.True(enabled));
    }

    [Theory]
    [InlineData("premium_6m", "active", null, "premium", true)]
    [InlineData("fulltime", "active", null, "fulltime", true)]
    [InlineData("premium_1y", "active", "2020-01-01T00:00:00Z", "free", false)]
    [InlineData("fulltime", "suspended", null, "free", false)]
    public async Task TierSetByTestCallDecidesGateLevel(string tier, string status, string? expiresAt, string gateLevel, bool premium)
    {
        var auth = new AuthService();
        var token = await RegisterAsync(auth);
        await _server.SetAccountAsync(new { email = Email, tier, status, expires_at = expiresAt });

        var license = await auth.GetMeAsync(token);
        Assert.Equal(tier, license.Tier);
        Assert.Equal(gateLevel, license.GateLevel);
        Assert.Equal(premium, license.IsPremium);
    }

    [Fact]
    public async Task StoredSessionIsRestoredAfterRestartAndDroppedAfterLogout()
    {
        var token = await RegisterAsync(new AuthService());

        var restarted = new AuthService();
        Assert.Equal(token, restarted.LoadPersistedToken());
        Assert.Equal(Email, (await restarted.GetMeAsync(token)).Email);

        await restarted.LogoutAsync(token);
        Assert.Null(new AuthService().LoadPersistedToken());
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => restarted.GetMeAsync(token));
        Assert.StartsWith("Přihlášení vypršelo", refused.Message);
    }

    [Fact]
    public async Task StoredSessionOlderThanTokenLifetimeIsDeleted()
    {
        await RegisterAsync(new AuthService());

        Assert.Null(new AuthService { TokenLifetime = TimeSpan.Zero }.LoadPersistedToken());
        Assert.Null(new AuthService().LoadPersistedToken());
    }

    [Fact]
    public async Task ReportedProblemIsListedAndEmptyDescriptionIsRefused()
    {
        var token = await RegisterAsync(new AuthService());
        var support = new SupportService();

        Assert.Null(await support.CreateAsync(token, "agent", "  Agent se zasekl ve 3. kole.\n"));
        Assert.Equal("Napiš, co se děje — bez popisu se to řešit nedá.", await support.CreateAsync(token, "bug", " \n "));

        var row = new SupportTicketViewModel(Assert.Single(await support.ListAsync(token)));
        Assert.Equal("Problém s během agenta", row.KindLabel);
        Assert.Equal("Agent se zasekl ve 3. kole.", row.Description);
        Assert.Equal("čeká na vyřízení", row.StatusText);
        Assert.False(row.HasResolution);
    }

    [Fact]
    public async Task RefusedTicketGivesCzechReason()
    {
        var token = await RegisterAsync(new AuthService());
        var support = new SupportService();

        Assert.StartsWith("Přihlášení vypršelo", await support.CreateAsync("neplatny-token", "bug", "Nejde to."));
        Assert.Equal("Popis je příliš dlouhý.", await support.CreateAsync(token, "bug", new string('x', 20_000)));
        Assert.Empty(await support.ListAsync(token));
    }

    [Fact]
    public async Task DevicesAndRunnersAreListedAndRemoved()
    {
        var auth = new AuthService();
        var token = await RegisterAsync(auth);

        await auth.ReportDeviceAsync(token);
        await auth.ReportDeviceAsync(token);
        var device = Assert.Single(await auth.GetDevicesAsync(token));
        Assert.Equal((Environment.MachineName, "online"), (device.Name, device.Status));
        Assert.NotNull(device.LastSeenAt);
        await auth.DeleteDeviceAsync(token, device.Id);
        Assert.Empty(await auth.GetDevicesAsync(token));

        // A runner machine registers itself (run dispatch protocol, notes/2-agent.md §3.2).
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        (await http.PostAsJsonAsync(_server.Url + "/v1/runners",
            new { name = "stroj-1", os = "Linux", machine_key = "k1", app_version = "1.2.0" },
            TestContext.Current.CancellationToken)).EnsureSuccessStatusCode();
        var runner = Assert.Single(await auth.GetRunnersAsync(token));
        Assert.Equal(("stroj-1", "1.2.0"), (runner.Name, runner.Version));
        await auth.DeleteRunnerAsync(token, runner.Id);
        Assert.Empty(await auth.GetRunnersAsync(token));
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.DeleteRunnerAsync(token, runner.Id));
        Assert.Equal("Runner nenalezen.", missing.Message);
    }

    [Fact]
    public async Task CheckoutAndPortalAnswerUnpaidAndTierStaysFree()
    {
        var auth = new AuthService();
        var token = await RegisterAsync(auth);

        var checkout = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.StartCheckoutAsync(token, "premium_1y"));
        Assert.Equal("Platby nejsou v testovacím prostředí dostupné.", checkout.Message);
        var portal = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.StartPortalAsync(token));
        Assert.Equal(checkout.Message, portal.Message);
        Assert.Equal("free", (await auth.GetMeAsync(token)).GateLevel);
    }
}
