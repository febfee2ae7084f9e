/*
 * Code-behind for the ship screen; it only loads the XAML layout.
 */
using Avalonia.Controls;

namespace Lorrino.Views;

public partial class ShipView : UserControl
{
    public ShipView()
    {
        InitializeComponent();
    }
}
