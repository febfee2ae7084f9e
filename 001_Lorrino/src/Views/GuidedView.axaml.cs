/*
 * Avalonia user control whose constructor builds its interface from XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Lorrino.Views
{
    public partial class GuidedView : UserControl
    {
        public GuidedView()
        {
            InitializeComponent();
        }
    }
}
