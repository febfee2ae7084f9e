using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lorrino.Views;

/// <summary>
/// MCP & Tools — Found MCP servers ze tří míst + detekce Graphify.
/// </summary>
public partial class McpView : UserControl
{
    public McpView()
    {
        // Loads McpView.axaml, whose compiled bindings expect a MainViewModel DataContext.
        InitializeComponent();
    }
}
