/*
 * Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Lorrino.Views
{
    public partial class EvalsView : UserControl
    {
        public EvalsView()
        {
            // Must run first so the declared child controls exist.
            InitializeComponent();
        }
    }
}
