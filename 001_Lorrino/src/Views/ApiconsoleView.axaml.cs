using System.CodeDom.Compiler;

namespace Lorrino.Views
{
    public partial class ApiconsoleView : Avalonia.Controls.UserControl
    {
        public ApiconsoleView()
        {
            InitializeComponent(true);
        }
    }
}
