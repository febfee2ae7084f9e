/*
 * Builds the agents page state: for each agent definition in ClaudeLauncherService.Agents it
 * checks installation, adds a card row and a graph node on a circle, then writes a summary to
 * FlowNote. Refresh runs from the public constructor and from RefreshCommand, and clears both
 * collections first so repeated runs never duplicate entries. AddAgentCommand only changes
 * FlowNote.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Lorrino.Services;
using CommunityToolkit.Mvvm.Input;

namespace Lorrino.ViewModels;

public sealed class AgentsViewModel : ObservableObject
{
    public ObservableCollection<string> Tabs { get; } = new() { "Graf", "Agenti" };

    private string _selectedTab = "Graf";
    public string SelectedTab
    {
        get => _selectedTab;
        set => Set(ref _selectedTab, value);
    }

    public ObservableCollection<AgentNode> Nodes { get; } = new();
    public ObservableCollection<AgentCardRow> Agents { get; } = new();
    public ObservableCollection<AgentTemplateRow> Templates { get; } = new();
    public ObservableCollection<RoutingRuleRow> RoutingRules { get; } = new();

    private readonly ClaudeLauncherService _launcher = new();

    private string _flowNote = "Nainstalovaní agenti na tomto zařízení.";
    public string FlowNote
    {
        get => _flowNote;
        set => Set(ref _flowNote, value);
    }

    public ICommand RefreshCommand { get; }
    public ICommand AddAgentCommand { get; }

    public AgentsViewModel() : this(detectInstalled: true) { }

    /// <summary>
    /// Passing false skips the initial Refresh, leaving Agents and Nodes empty until RefreshCommand
    /// runs.
    /// </summary>
    internal AgentsViewModel(bool detectInstalled)
    {
        RefreshCommand = new RelayCommand(Refresh);
        AddAgentCommand = new RelayCommand(() =>
        {
            FlowNote = "Agenta nainstaluj přes jeho oficiální installer (např. 'npm i -g @anthropic-ai/claude-code'), pak klikni ↺ Obnovit.";
        });

        if (detectInstalled)
            Refresh();
    }

    private void Refresh()
    {
        Agents.Clear();
        Nodes.Clear();

        const double cx = 380;
        const double cy = 180;
        const double radius = 120;

        var avail = ClaudeLauncherService.Agents;
        for (var i = 0; i < avail.Count; i++)
        {
            var def = avail[i];
            var installed = _launcher.IsAgentAvailable(def.Key);
            // An empty Models list gives null here, so the card shows "default".
            var defaultModel = def.Models.FirstOrDefault() ?? "default";
            var color = installed ? "#a6e3a1" : "#6c7086";
            var status = installed ? "Dostupný" : "Nenainstalován";
            Agents.Add(new AgentCardRow(def.DisplayName, def.Key, defaultModel, status, color));

            // Spaces nodes evenly around the circle, shifted by -π/2 so the first sits at the top;
            // with four agents, i=0 lands at (380, 60) and i=1 at (500, 180).
            var angle = (2 * Math.PI * i) / Math.Max(avail.Count, 1) - Math.PI / 2;
            var x = cx + radius * Math.Cos(angle);
            var y = cy + radius * Math.Sin(angle);
            var icon = i == 0 ? "🧠" : "🤖";
            Nodes.Add(new AgentNode(def.DisplayName, def.Key, status, color, x, y, icon));
        }

        // Counts by the exact status string set above, so changing that text needs the same change
        // here.
        FlowNote = $"{Agents.Count(r => r.StatusText == "Dostupný")} z {Agents.Count} agentů je na PATH.";
    }
}
