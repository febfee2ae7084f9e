using Avalonia.Controls;
using Avalonia.Threading;
using Lorrino.Services;

namespace Lorrino.Dialogs;

/// <summary>Picks the agent and model that resume work on a project (help: resume.button, resume.dialog.agent).</summary>
public static class ResumeDialog
{
    public sealed record Result(string AgentKey, string AgentDisplayName, string Model);

    /// <summary>Returns the choice, or null when cancelled or when there is no main window.</summary>
    public static Result? Show(string projectPath, string contextText, string lastAgentKey)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.Invoke(() => Show(projectPath, contextText, lastAgentKey));
        if (DialogHost.Owner is not { } owner) return null;

        var launcher = new ClaudeLauncherService();
        var agents = ClaudeLauncherService.Agents;
        var agentBox = new ComboBox
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            ItemsSource = agents.Select(a => (launcher.IsAgentAvailable(a.Key) ? "✓ " : "✗ ") + a.DisplayName).ToList(),
        };
        var modelBox = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        agentBox.SelectionChanged += (_, _) =>
        {
            if (agentBox.SelectedIndex < 0) return;
            modelBox.ItemsSource = ClaudeLauncherService.GetModelsForAgent(agents[agentBox.SelectedIndex].Key);
            modelBox.SelectedIndex = 0;
        };
        var last = agents.ToList().FindIndex(a => a.Key.Equals(lastAgentKey, StringComparison.OrdinalIgnoreCase));
        agentBox.SelectedIndex = Math.Max(last, 0);

        Result? result = null;
        Window? dialog = null;
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(new TextBlock { Text = projectPath, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        body.Children.Add(new SelectableTextBlock { Text = FormatContext(contextText), TextWrapping = Avalonia.Media.TextWrapping.Wrap }
            .Themed(TextBlock.ForegroundProperty, "FgMutedBrush"));
        body.Children.Add(new TextBlock { Text = "AI agent", Margin = new Avalonia.Thickness(0, 8, 0, 0) });
        body.Children.Add(agentBox);
        body.Children.Add(new TextBlock { Text = "Model" });
        body.Children.Add(modelBox);
        body.Children.Add(DialogHost.ButtonRow(
            DialogHost.Button("🚀 Pokračovat", "PrimaryButton", () =>
            {
                var agent = agents[agentBox.SelectedIndex];
                result = new Result(agent.Key, agent.DisplayName, modelBox.SelectedItem as string ?? "default");
                dialog!.Close();
            }, isDefault: true),
            DialogHost.Button("Zrušit", "GhostButton", () => dialog!.Close(), isCancel: true)));

        dialog = DialogHost.Create("Pokračovat v projektu", body, 460);
        DialogHost.RunModal(dialog, owner);
        return result;
    }

    /// <summary>The caller passes the context record's own text ("ContextInfo { A = 1, B = 2 }"): shown one value a line.</summary>
    private static string FormatContext(string text)
    {
        var open = text.IndexOf("{ ", StringComparison.Ordinal);
        if (open < 0 || !text.EndsWith(" }", StringComparison.Ordinal)) return text;
        return text[(open + 2)..^2].Replace(", ", "\n");
    }
}
