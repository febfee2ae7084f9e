/*
 * Code-behind for the prompts screen; it only loads the XAML layout.
 */
using Avalonia.Controls;

namespace Lorrino.Views;

public partial class PromptyView : UserControl
{
    public PromptyView()
    {
        InitializeComponent();
    }
}
