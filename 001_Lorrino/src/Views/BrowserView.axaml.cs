/*
 * Avalonia user control whose constructor only loads its markup-defined content.
 */
using Avalonia.Controls;

namespace Lorrino.Views;

public partial class BrowserView : UserControl
{
    public BrowserView()
    {
        // Without this call the named child controls are never created.
        InitializeComponent();
    }
}
