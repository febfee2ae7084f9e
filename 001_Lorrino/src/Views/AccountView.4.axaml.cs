/*
 * Builds, in code, the control tree for one entry row of AccountView: a bordered vertical stack
 * with a horizontal header of time, number, kind and status, then a wrapping description and an
 * optional resolution line. Text comes from bindings, and colours come from theme resources
 * through BindResource. Each call returns a new tree, so rows never share controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lorrino.Views;

public partial class AccountView : UserControl
{
    /// <summary>
    /// Bindings are relative to the row's DataContext, so each entry needs TimeText, Number, KindLabel,
    /// StatusText, Description, Resolution and HasResolution members (SupportTicketViewModel).
    /// </summary>
    private static Control BuildEntryRow()
    {
        // Only the top edge gets a 1-pixel border, so stacked rows are split by single divider
        // lines rather than boxed.
        var row = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 10, 0, 10),
        };
        BindResource(row, Border.BorderBrushProperty, "BorderBaseBrush");

        var body = new StackPanel { Spacing = 3 };
        row.Child = body;

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        // The header is added first, so it sits above the description and resolution lines.
        body.Children.Add(header);

        // The monospace font lines up the time column across rows.
        var time = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("TimeText"),
            FontFamily = new FontFamily("monospace"),
            FontSize = 12,
        };
        BindResource(time, TextBlock.ForegroundProperty, "FgMutedBrush");
        header.Children.Add(time);

        var title = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Number"),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        // The number has no foreground binding, so it keeps the inherited colour and stands out
        // from its muted neighbours.
        header.Children.Add(title);

        var kind = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("KindLabel"),
            FontSize = 12,
        };
        BindResource(kind, TextBlock.ForegroundProperty, "FgMutedBrush");
        header.Children.Add(kind);

        // Despite its name, this block shows StatusText.
        var source = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("StatusText"),
            FontSize = 12,
        };
        BindResource(source, TextBlock.ForegroundProperty, "FgMutedBrush");
        header.Children.Add(source);

        var message = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Description"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        body.Children.Add(message);

        // HasResolution alone controls visibility; Resolution text is not checked, so an entry with text but
        // HasResolution false shows nothing.
        var hint = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Resolution"),
            [!Visual.IsVisibleProperty] = new Binding("HasResolution"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        BindResource(hint, TextBlock.ForegroundProperty, "AccentPrimaryBrush");
        body.Children.Add(hint);

        // The Border is the root, so callers get the whole tree through it.
        return row;
    }

    /// <summary>
    /// The resource is looked up from the target's own place in the tree, and the binding follows
    /// later changes to that resource.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
