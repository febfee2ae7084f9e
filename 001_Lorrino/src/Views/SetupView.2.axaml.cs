using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;

namespace Lorrino.Views;

public partial class SetupView : UserControl
{
    // Items panel that lays the choices out three to a row.
    public static readonly ITemplate<Panel?> ThreeColumnItemsPanel =
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 3 });
}
