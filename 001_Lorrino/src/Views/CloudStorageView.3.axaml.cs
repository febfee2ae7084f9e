/*
 * Builds in code the visual for one provider entry: a three-column grid holding an icon badge, a
 * name and description stack, and a check pill. Its text and visibility come from bindings to
 * Icon, Name, Description and IsConnected on whatever data context the returned control gets.
 * Foreground brushes are looked up as resources, so they follow changes to those resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lorrino.Services;
using Avalonia.Input.Platform;
using Velopack;
using Lorrino.ViewModels;
using Lorrino.Models;
using System.Collections.Concurrent;

namespace Lorrino.Views;

public partial class CloudStorageView : UserControl
{
    /// <summary>
    /// Each call returns a new, unattached control tree, and nothing is shared between calls.
    /// </summary>
    internal static Control BuildProviderItem()
    {
        // The badge and pill columns size to their content, and the star column in the middle
        // takes the remaining width for the text.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(2, 6, 2, 6)
        };

        var iconText = new TextBlock
        {
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconText.Bind(TextBlock.TextProperty, new Binding("Icon"));
        // The resource observable resolves FgBaseBrush from the control's place in the tree and
        // updates the foreground when that resource changes.
        iconText.Bind(TextBlock.ForegroundProperty, iconText.GetResourceObservable("FgBaseBrush"));

        var badge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = iconText
        };
        badge.Classes.Add("badge");
        grid.Children.Add(badge);

        var textPanel = new StackPanel
        {
            Margin = new Thickness(12, 0, 12, 0),
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textPanel, 1);

        var titleText = new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeight.SemiBold
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Name"));
        titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("FgBaseBrush"));
        textPanel.Children.Add(titleText);

        var subtitleText = new TextBlock
        {
            FontSize = 16
        };
        subtitleText.Bind(TextBlock.TextProperty, new Binding("Description"));
        // The subtitle gets no foreground binding here, so its colour comes only from styles
        // matching the subtitle class.
        subtitleText.Classes.Add("subtitle");
        textPanel.Children.Add(subtitleText);

        grid.Children.Add(textPanel);

        var checkText = new TextBlock
        {
            Text = "✓",
            FontSize = 16
        };
        checkText.Bind(TextBlock.ForegroundProperty, checkText.GetResourceObservable("FgBaseBrush"));

        var connectedPill = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = checkText
        };
        Grid.SetColumn(connectedPill, 2);
        connectedPill.Classes.Add("pill");
        connectedPill.Classes.Add("success");
        // The pill shows only while IsConnected is true, which hides the check mark for
        // unconnected providers.
        connectedPill.Bind(Visual.IsVisibleProperty, new Binding("IsConnected"));
        grid.Children.Add(connectedPill);

        return grid;
    }
}
