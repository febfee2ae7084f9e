using Avalonia.Controls;

namespace Lorrino.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
