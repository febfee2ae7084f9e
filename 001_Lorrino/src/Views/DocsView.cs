/*
 * Docs panel code-behind that passes the list box's selected doc entry to the main view model's
 * open command.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lorrino.Views
{
    public partial class DocsView : global::Avalonia.Controls.UserControl
    {
        public DocsView() { InitializeComponent(true); }
        private void DocSelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e) {
        // Deselection, a null item or another view model skips everything.
        if (DataContext is ViewModels.MainViewModel vm && sender is Avalonia.Controls.ListBox lb && lb.SelectedItem is Services.DocsService.DocEntry doc) {
            vm.DocsContent = vm.DocsContent;
            // A null command compares as not true, so nothing runs.
            if (vm.DocsOpenCommand?.CanExecute(doc) == true) vm.DocsOpenCommand.Execute(doc);
        }
    }
    }
}
