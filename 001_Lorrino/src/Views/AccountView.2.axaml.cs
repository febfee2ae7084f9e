/*
 * Builds in code the visuals for an account screen: a row template showing an item's name, detail,
 * provider pill and remove button, a wrapping items panel, and a tag template with a check mark.
 * Each template calls a builder that creates new controls for every item it renders. Colors and
 * the button theme are tied to resource keys rather than fixed values. The remove button finds its
 * command on the enclosing ItemsControl's DataContext and passes the row's own item as the
 * parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lorrino.Services;
using Lorrino.ViewModels;

namespace Lorrino.Views;

public partial class AccountView : UserControl
{
    /// <summary>
    /// The lambda ignores both the item and the name scope; the row's bindings resolve against the
    /// item through the row's inherited DataContext.
    /// </summary>
    private static readonly FuncDataTemplate<object> AccountRowTemplate = new((_, _) => BuildAccountRow());

    /// <summary>
    /// Template for the items panel, so items flow left to right and wrap onto new lines instead of
    /// stacking.
    /// </summary>
    private static readonly FuncTemplate<Panel?> WrapItemsPanel = new(() => new WrapPanel());

    private static readonly FuncDataTemplate<object> CheckedTagTemplate = new((_, _) => BuildCheckedTag());

    /// <summary>
    /// Binding to the resource observable, instead of assigning a looked-up value once, lets the
    /// property update whenever the resource under that key changes, such as on a theme switch.
    /// </summary>
    private static void SetDynamicResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }

    private static Control BuildAccountRow()
    {
        var row = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8)
        };
        SetDynamicResource(row, Border.BackgroundProperty, "BgPanelBrush");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Child = grid;

        var info = new StackPanel { Spacing = 2 };
        grid.Children.Add(info);

        var nameText = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        SetDynamicResource(nameText, TextBlock.ForegroundProperty, "FgBaseBrush");
        info.Children.Add(nameText);

        var detailText = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
        SetDynamicResource(detailText, TextBlock.ForegroundProperty, "FgMutedBrush");
        info.Children.Add(detailText);

        var pill = new Border { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(pill, 1);
        pill.Classes.Add("pill");
        SetDynamicResource(pill, Border.BackgroundProperty, "PillPrimaryBrush");
        grid.Children.Add(pill);

        var providerText = new TextBlock { FontSize = 12 };
        providerText.Bind(TextBlock.TextProperty, new Binding("ProviderName"));
        SetDynamicResource(providerText, TextBlock.ForegroundProperty, "FgBaseBrush");
        pill.Child = providerText;

        var removeButton = new Button
        {
            Content = "🗑",
            FontSize = 12,
            Padding = new Thickness(6, 2, 6, 2)
        };
        Grid.SetColumn(removeButton, 2);
        SetDynamicResource(removeButton, StyledElement.ThemeProperty, "GhostButton");
        // The row's DataContext is the account item, so the binding climbs to the nearest
        // ItemsControl and reads the command from that control's DataContext.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteMyDeviceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty Binding yields the DataContext itself, so the command receives the clicked
        // row's item.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(removeButton);

        return row;
    }

    private static Control BuildCheckedTag()
    {
        var tag = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(0, 0, 8, 8)
        };
        SetDynamicResource(tag, Border.BackgroundProperty, "PillPrimaryBrush");

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        tag.Child = content;

        var checkMark = new TextBlock
        {
            Text = "✓",
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        SetDynamicResource(checkMark, TextBlock.ForegroundProperty, "AccentSuccessBrush");
        content.Children.Add(checkMark);

        var label = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        // An empty binding shows the item itself as the label text.
        label.Bind(TextBlock.TextProperty, new Binding());
        SetDynamicResource(label, TextBlock.ForegroundProperty, "FgBaseBrush");
        content.Children.Add(label);

        return tag;
    }
}
