/*
 * Declares MainViewModelOptions, an init-only set of optional construction settings, along with
 * part of MainViewModel: the ViewKind enumeration of screens and a partial AgentListItem record.
 */
using System;
using System.Text.Json;
using Lorrino.Models;
using Lorrino.Services;
using Lorrino.Services.Platform;
using Lorrino.Views;
using Avalonia.Media;
using Avalonia.Threading;

namespace Lorrino.ViewModels;

/// <summary>
/// MainViewModelOptions groups MainViewModel construction dependencies
/// (dispatcher, recovery, diagnostics, audit dir, initial license,
/// terminal pane factory).
/// </summary>
internal sealed class MainViewModelOptions
{
    internal DispatchService? Dispatch { get; init; }
    internal ILaunchDiagnostics? Diagnostics { get; init; }
    internal RunRecoveryService? Recovery { get; init; }
    internal string? AuditDirectory { get; init; }
    internal LicenseInfo? InitialLicense { get; init; }
    /// <summary>
    /// By default each call creates a new TerminalPane, so an initializer sets this only to supply
    /// a different ITerminalPane.
    /// </summary>
    internal Func<ITerminalPane> TerminalFactory { get; init; } = () => new TerminalPane();
    internal bool InitializeEnvironment { get; init; } = true;
    internal bool RestoreAccount { get; init; } = true;
    internal bool RestoreProject { get; init; } = true;
}

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The members keep their implicit values from 0 (Home) to 26 (Gsd), so inserting a member
    /// renumbers every member after it.
    /// </summary>
    public enum ViewKind
    {
        Home,
        Wizard,
        Browser,
        Runner,
        Automation,
        Setup,
        Plans,
        Guided,
        Ship,
        Agent,
        Worktrees,
        Evidence,
        Resume,
        PostPhaseRitual,
        Onboarding,
        Agenti,
        Prompty,
        Evals,
        Governance,
        Mcp,
        Apiconsole,
        Tests,
        Docs,
        Cloud,
        Account,
        Runs,
        Gsd
    }

    public partial record AgentListItem;
}
