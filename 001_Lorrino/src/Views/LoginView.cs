using Avalonia.Controls;

namespace Lorrino.Views;

/// <summary>
/// Login screen where the user enters email + password and signs in,
/// or switches to creating a new account.
/// </summary>
public partial class LoginView : UserControl
{
    public LoginView()
    {
        // Loads the paired XAML; without this call the control shows no content.
        InitializeComponent();
    }
}
