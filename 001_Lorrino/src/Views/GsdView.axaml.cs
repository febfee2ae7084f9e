using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Lorrino.ViewModels;

namespace Lorrino.Views;

public partial class GsdView : UserControl
{
    public GsdView()
    {
        // Loads the XAML, whose compiled bindings expect a MainViewModel DataContext.
        InitializeComponent();
    }
}
