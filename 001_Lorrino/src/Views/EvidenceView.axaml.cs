using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace Lorrino.Views;
public partial class EvidenceView : UserControl
{
    public EvidenceView()
    {
        InitializeComponent(true);
    }
}
