using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace Lorrino.Views;
public class EvidenceView : UserControl
{
    public EvidenceView()
    {
        InitializeComponent(true);
    }
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
