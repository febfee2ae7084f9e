/*
 * Avalonia user control whose constructor loads its companion markup layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lorrino.Views;

public partial class PostPhaseView : UserControl
{
    public PostPhaseView()
    {
        // Without this call the control shows no markup-defined content.
        InitializeComponent();
    }
}
