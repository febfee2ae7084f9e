/*
 * Builds one row of a four-column comparison grid. The first cell is a label and the next three
 * are centred value cells, and every cell's text is bound by property name to the data context the
 * row inherits. Text colours come from resource lookups rather than fixed colours. Each call
 * returns a new grid for its caller to host.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lorrino.Views
{
    public partial class AccountView : UserControl
    {
        private partial class XamlClosure_12
        {
            public static object Build_5(IServiceProvider serviceProvider)
            {
                // Star widths of 2:1:1:1 give the label two fifths of the width (40%) and each
                // value column one fifth (20%). The 5-unit top and bottom margins space out
                // stacked rows.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(2.0, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    },
                    Margin = new Thickness(0, 5, 0, 5)
                };

                // The label keeps the default column 0. It wraps because its column can be
                // narrower than the feature text, and vertical centring keeps a wrapped label
                // level with the single-line value cells.
                var labelText = new TextBlock
                {
                    FontSize = 13.0,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Bindings with no explicit source resolve against the DataContext inherited from
                // the parent, so the row's data object must expose Feature, Free, Premium and Fulltime (PlanRow).
                labelText.Bind(TextBlock.TextProperty, new Binding("Feature"));
                grid.Children.Add(labelText);

                var detailText = new TextBlock
                {
                    FontSize = 13.0,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetColumn(detailText, 1);
                detailText.Bind(TextBlock.TextProperty, new Binding("Free"));
                // The brush comes from an observable resource lookup, so the foreground updates if
                // the resolved resource changes.
                detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("FgMutedBrush"));
                grid.Children.Add(detailText);

                var valueText = new TextBlock
                {
                    FontSize = 13.0,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetColumn(valueText, 2);
                valueText.Bind(TextBlock.TextProperty, new Binding("Premium"));
                // The Premium column stands out through semibold weight and the accent brush
                // instead of the muted one.
                valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("AccentPrimaryBrush"));
                grid.Children.Add(valueText);

                var noteText = new TextBlock
                {
                    FontSize = 13.0,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetColumn(noteText, 3);
                noteText.Bind(TextBlock.TextProperty, new Binding("Fulltime"));
                noteText.Bind(TextBlock.ForegroundProperty, noteText.GetResourceObservable("FgMutedBrush"));
                grid.Children.Add(noteText);

                return grid;
            }
        }
    }
}
