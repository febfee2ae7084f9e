/*
 * Avalonia user control code-behind; its constructor builds the XAML-declared layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lorrino.Views;

public partial class WorktreesView : UserControl
{
    public WorktreesView()
    {
        InitializeComponent();
    }
}
