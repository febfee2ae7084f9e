/*
 * Checks that GovernanceViewModel builds its AI Act articles, readiness score, guardrails,
 * policies and audit rows from the shipped documents. The audit rows come from an AuditLogService
 * that writes into a temporary folder, which Dispose removes.
 */
using Lorrino.Services;
using Lorrino.ViewModels;

namespace Lorrino.Tests;

public class GovernanceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lorrino-gov-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task OverviewComesFromShippedDocumentsAndAuditLog()
    {
        // Enabled is set so both events below are recorded and can appear in the audit list.
        var audit = new AuditLogService(_dir) { Enabled = true };
        audit.Git("worktree.remove", "/src/app-ui");
        audit.Blocked("agent.start", "mimo projekt");
        // With loadImmediately false the test awaits LoadAsync itself instead of racing a load
        // started by the constructor.
        var vm = new GovernanceViewModel(audit, loadImmediately: false);

        await vm.LoadAsync();

        Assert.Equal(6, vm.AiAct.Count);
        Assert.Equal(("čl. 9", "Systém řízení rizik", "koncept"), (vm.AiAct[1].Article, vm.AiAct[1].Name, vm.AiAct[1].Status));
        Assert.EndsWith("02-system-rizeni-rizik-cl9.md", vm.AiAct[1].Doc);
        Assert.Equal(("75", "Dobrá připravenost"), (vm.Score, vm.ScoreSub));
        Assert.Equal("2 z 6 podchyceno v produktu", vm.AiActReadiness);
        Assert.Equal(4, vm.Guardrails.Count);
        Assert.Equal("4", vm.GuardrailsCount);
        Assert.StartsWith("R1: ", vm.Guardrails[0].Name);
        Assert.Equal(6, vm.Policies.Count);
        Assert.Equal("3", vm.PoliciesCount);
        // The later "agent.start" event is expected first, so the audit list shows the most recent
        // entry at the top.
        Assert.Equal(["agent.start", "worktree.remove"], vm.AuditLog.Select(r => r.Verb));
        Assert.Contains("2 posledních záznamů", vm.AuditLogHint);
    }
}
