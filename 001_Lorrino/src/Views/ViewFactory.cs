using Avalonia.Controls;
using Lorrino.ViewModels;

namespace Lorrino.Views;

/// <summary>Builds the view of one screen with the DataContext that view binds.</summary>
internal static class ViewFactory
{
    public static Control Create(MainViewModel.ViewKind kind, MainViewModel tab) => kind switch
    {
        MainViewModel.ViewKind.Home => new HomeView { DataContext = tab },
        MainViewModel.ViewKind.Wizard => new WizardView { DataContext = tab },
        MainViewModel.ViewKind.Browser => new BrowserView { DataContext = tab },
        MainViewModel.ViewKind.Runner => new RunnerView { DataContext = tab },
        MainViewModel.ViewKind.Automation => new AutomationView { DataContext = tab },
        MainViewModel.ViewKind.Setup => new SetupView { DataContext = tab },
        MainViewModel.ViewKind.Plans => new PlansView { DataContext = tab },
        MainViewModel.ViewKind.Guided => new GuidedView { DataContext = tab },
        MainViewModel.ViewKind.Ship => new ShipView { DataContext = tab },
        MainViewModel.ViewKind.Agent => new AgentView { DataContext = tab },
        MainViewModel.ViewKind.Worktrees => new WorktreesView { DataContext = tab },
        MainViewModel.ViewKind.Evidence => new EvidenceView { DataContext = tab },
        MainViewModel.ViewKind.Resume => new ResumeView { DataContext = tab },
        MainViewModel.ViewKind.PostPhaseRitual => new PostPhaseView { DataContext = tab },
        MainViewModel.ViewKind.Onboarding => new OnboardingView { DataContext = tab },
        MainViewModel.ViewKind.Agenti => new AgentiView { DataContext = tab },
        MainViewModel.ViewKind.Prompty => new PromptyView { DataContext = tab.PromptsVm },
        MainViewModel.ViewKind.Evals => new EvalsView { DataContext = tab.EvalsVm },
        MainViewModel.ViewKind.Governance => new GovernanceView { DataContext = tab },
        MainViewModel.ViewKind.Mcp => new McpView { DataContext = tab },
        MainViewModel.ViewKind.Apiconsole => new ApiconsoleView { DataContext = tab },
        MainViewModel.ViewKind.Tests => new TestsView { DataContext = tab },
        MainViewModel.ViewKind.Docs => new DocsView { DataContext = tab },
        MainViewModel.ViewKind.Cloud => new CloudStorageView { DataContext = tab.CloudStorageVm },
        MainViewModel.ViewKind.Account => new AccountView { DataContext = tab },
        MainViewModel.ViewKind.Runs => new RunsView { DataContext = tab },
        MainViewModel.ViewKind.Gsd => new GsdView { DataContext = tab },
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };
}
