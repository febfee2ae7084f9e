using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Lorrino.Views;

// Přehled nainstalovaných AI agentů: graf uzlů na Canvasu a karty agentů.

public partial class AgentiView : UserControl
{
    public AgentiView()
    {
        // Loads the markup layout; without this call the control stays empty.
        InitializeComponent();
    }
}
