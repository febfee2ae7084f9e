/*
 * Builds the account view's list rows in code rather than in markup, and attaches them as item
 * templates in the constructor. The machine row is a bordered grid with a name and subtitle on the
 * left, a badge pill, and a remove button. Text in the row binds against each item's DataContext.
 * The remove button instead reaches up to the list's DataContext for its command and passes the
 * item itself as the parameter. Brushes and the button theme come from resource observables, so
 * they follow resource changes.
 */
using Lorrino.Services;
using Lorrino.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Lorrino.Views;

/// <summary>
/// Pohled pro správu cloudového účtu a strojů registrovaných v tarifu.
/// </summary>
public partial class AccountView : UserControl
{
    public AccountView()
    {
        // This must run first, because RunnerList and the other named lists only exist once the
        // markup is loaded.
        InitializeComponent();
        // The row builders live in code, so the lists get their templates here.
        RunnerList.ItemTemplate = MachineItemTemplate;
        DeviceList.ItemTemplate = AccountRowTemplate;
        FeatureList.ItemsPanel = WrapItemsPanel;
        FeatureList.ItemTemplate = CheckedTagTemplate;
        // A FuncDataTemplate<object> matches any item and calls its builder once for each realized
        // row, so rows never share control instances.
        PlanTable.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)XamlClosure_12.Build_5(null!));
        TicketList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildEntryRow());
    }

    /// <summary>
    /// Řádek registrovaného stroje: název, doplňující údaj, štítek a tlačítko pro odebrání.
    /// </summary>
    private static readonly FuncDataTemplate<object> MachineItemTemplate =
        new((_, _) => BuildMachineItem());

    /// <summary>
    /// The builder ignores the item passed to the template; every value arrives through bindings on
    /// the inherited DataContext.
    /// </summary>
    private static Control BuildMachineItem()
    {
        var root = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8),
        };
        // The resource observable resolves only once the row is attached to the visual tree, so
        // the brush is empty until then.
        root.Bind(Border.BackgroundProperty, root.GetResourceObservable("BgPanelBrush"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        root.Child = grid;

        var info = new StackPanel { Spacing = 2 };
        grid.Children.Add(info);

        var title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("FgBaseBrush"));
        info.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("FgMutedBrush"));
        info.Children.Add(subtitle);

        var pill = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(pill, 1);
        pill.Classes.Add("pill");
        pill.Bind(Border.BackgroundProperty, pill.GetResourceObservable("PillPrimaryBrush"));
        grid.Children.Add(pill);

        var pillText = new TextBlock { FontSize = 12 };
        pillText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        pillText.Bind(TextBlock.ForegroundProperty, pillText.GetResourceObservable("FgBaseBrush"));
        pill.Child = pillText;

        var remove = new Button
        {
            Content = "🗑",
            FontSize = 12,
            Padding = new Thickness(6, 2, 6, 2),
        };
        Grid.SetColumn(remove, 2);
        remove.Bind(StyledElement.ThemeProperty, remove.GetResourceObservable("GhostButton"));
        // The row's DataContext is the machine item, so the command is read from the nearest
        // ItemsControl ancestor's DataContext.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.DeleteMyRunnerCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        });
        // A path-less Binding passes the whole row item, so the command knows which machine to
        // remove.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(remove, "Odebrat stroj a uvolnit slot v tarifu");
        grid.Children.Add(remove);

        return root;
    }
}
