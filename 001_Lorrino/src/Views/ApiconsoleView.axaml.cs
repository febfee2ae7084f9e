using System.CodeDom.Compiler;

namespace Lorrino.Views
{
    public class ApiconsoleView : Avalonia.Controls.UserControl
    {
        public ApiconsoleView()
        {
            InitializeComponent(true);
        }
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.0.0")]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
