/*
 * Code-behind for a user control that loads its markup and, on a routed event, passes a folder
 * path to ShellIntegration.OpenFolder.
 */
using System;
using Avalonia.Controls;
using Lorrino.Services.Platform;

namespace Lorrino.Views;

public partial class GovernanceView : UserControl
{
    public GovernanceView() { InitializeComponent(); }

    /// <summary>
    /// When ComplianceDocs.Resolve returns null, the application's base directory is opened
    /// instead.
    /// </summary>
    private void OnOpenCompliance(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => ShellIntegration.OpenFolder(Lorrino.Services.ComplianceDocs.Resolve() ?? AppContext.BaseDirectory);
}
