/*
 * Avalonia user control whose layout comes from its markup.
 */
using Avalonia.Controls;

namespace Lorrino.Views;

public partial class LaunchDiagnosticsView : UserControl
{
    public LaunchDiagnosticsView()
    {
        // Passing true makes the generated method load the XAML layout.
        InitializeComponent(true);
    }
}
