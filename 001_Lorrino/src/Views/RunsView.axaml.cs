/*
 * Code-behind for an Avalonia user control whose layout is defined in markup.
 */
using Avalonia.Controls;

namespace Lorrino.Views
{
    public partial class RunsView : UserControl
    {
        public RunsView()
        {
            // Loads the paired markup; named child controls exist only after this.
            InitializeComponent();
        }
    }
}
