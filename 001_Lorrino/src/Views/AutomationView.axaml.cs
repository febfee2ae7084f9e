using Avalonia.Controls;

namespace Lorrino.Views;

public partial class AutomationView : UserControl
{
    public AutomationView()
    {
        // Loads the AXAML layout, whose compiled bindings expect a MainViewModel
        // DataContext.
        InitializeComponent();
    }
}
