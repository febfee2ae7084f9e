using Avalonia.Controls;

namespace Lorrino.Views {
    public partial class WizardView : UserControl {
        public WizardView() {
            // Loads WizardView.axaml; its compiled bindings expect a MainViewModel DataContext.
            this.InitializeComponent();
        }
    }
}
