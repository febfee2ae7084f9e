using Avalonia.Controls;

namespace Lorrino.Views;

public partial class TestsView : UserControl
{
    public TestsView()
    {
        InitializeComponent();
    }
}
