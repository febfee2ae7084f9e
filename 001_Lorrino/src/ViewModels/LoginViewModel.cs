/*
 * Backs the login and register form. SubmitAsync validates the inputs, then calls AuthService to
 * log in or to register, depending on IsRegisterMode. On success it clears the password and raises
 * Authenticated with the returned LicenseInfo for the subscriber to act on.
 */
using System.Windows.Input;
using Lorrino.Models;
using Lorrino.Services;

namespace Lorrino.ViewModels;

public sealed class LoginViewModel : ObservableObject
{
    private readonly AuthService _auth;

    public event Action<LicenseInfo>? Authenticated;

    private string _email = "";
    public string Email { get => _email; set => Set(ref _email, value); }

    private string _password = "";
    public string Password { get => _password; set => Set(ref _password, value); }

    private bool _isRegisterMode;
    public bool IsRegisterMode
    {
        get => _isRegisterMode;
        // ErrorMessage is cleared on every assignment, even when the mode does not actually
        // change, because the result of Set is ignored.
        set { Set(ref _isRegisterMode, value); ErrorMessage = ""; }
    }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }

    private string _errorMessage = "";
    public string ErrorMessage { get => _errorMessage; set => Set(ref _errorMessage, value); }

    public ICommand SubmitCommand { get; }
    public ICommand ToggleModeCommand { get; }

    public LoginViewModel(AuthService auth)
    {
        _auth = auth;
        SubmitCommand = new RelayCommand(async () => await SubmitAsync(), () => !IsBusy);
        ToggleModeCommand = new RelayCommand(() => IsRegisterMode = !IsRegisterMode);
    }

    private async Task SubmitAsync()
    {
        // Blank or whitespace-only fields stop here, before IsBusy is set, so no service call is
        // made.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Vyplň email i heslo.";
            return;
        }

        IsBusy = true;
        ErrorMessage = "";
        try
        {
            LicenseInfo license;
            if (IsRegisterMode)
                license = await _auth.RegisterAsync(Email, Password);
            else
                license = await _auth.LoginAsync(Email, Password);

            Password = "";
            Authenticated?.Invoke(license);
        }
        catch (Exception ex)
        {
            // Any exception from the service shows its message and leaves the typed password in
            // place. The finally block ends the busy state whether or not the call succeeded.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
