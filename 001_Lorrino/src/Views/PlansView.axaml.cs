/*
 * Code-behind for the plans screen; it only loads the XAML layout.
 */
using Avalonia.Controls;

namespace Lorrino.Views;

public partial class PlansView : UserControl
{
    public PlansView()
    {
        InitializeComponent();
    }
}
