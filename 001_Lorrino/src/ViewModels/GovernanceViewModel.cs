/*
 * Loads compliance documentation from the folder ComplianceDocs resolves. It turns that into rows
 * for an AI Act coverage table, a guardrail list and a policy list, and shows them next to recent
 * audit log entries. LoadAsync drives everything: it parses the README matrix, or scans each
 * markdown file when that yields nothing, then refills the bound collections, computes a
 * percentage score and sets the summary strings. The labels ParseStatus produces are shared:
 * ComputeScore, LoadPolicies and the readiness summary all match those exact strings, so renaming
 * a label changes scoring and policy state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Lorrino.Services;
using Lorrino.Services.Platform;
using CommunityToolkit.Mvvm.Input;

namespace Lorrino.ViewModels;

/// <summary>
/// Governance Hub — overview of AI Act compliance, guardrails, policies and audit log.
/// Reads live data from:
///   - compliance/README.md (AI Act coverage table)
///   - compliance/      02-system-rizeni-rizik-cl9.md (guardrails)
///   - Audit log service (recent entries)
/// </summary>
public sealed class GovernanceViewModel : ObservableObject
{
    /// <summary>
    /// Audit source read by LoadAuditLog; when none is passed, the constructor creates one with a
    /// null argument.
    /// </summary>
    private readonly AuditLogService _audit;
    /// <summary>
    /// Bound collections are created once and cleared and refilled in place on each load, so views
    /// stay bound to the same instances.
    /// </summary>
    private readonly ObservableCollection<AiActRow> _aiAct = new();
    private readonly ObservableCollection<GuardrailRow> _guardrails = new();
    private readonly ObservableCollection<PolicyRow> _policies = new();
    private readonly ObservableCollection<AuditRow> _auditLog = new();
    private string _status = "";
    /// <summary>
    /// Summary strings keep these placeholders until LoadAsync overwrites them; the missing-folder
    /// path changes only AiActReadiness and ScoreSub, so Score stays "0".
    /// </summary>
    private string _score = "0";
    private string _scoreSub = "Načítám…";
    private string _policiesCount = "0";
    private string _guardrailsCount = "0";
    private string _blockedCount = "0";
    private string _incidentsCount = "0";
    private string _aiActReadiness = "Načítám…";
    private string _auditLogHint = "";

    public GovernanceViewModel(AuditLogService? audit = null, bool loadImmediately = true)
    {
        _audit = audit ?? new AuditLogService(null);
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        // Falls back to the application base directory when no compliance folder resolves.
        OpenComplianceCommand = new RelayCommand(() => ShellIntegration.OpenFolder(ComplianceDocs.Resolve() ?? AppContext.BaseDirectory));
        AddPolicyCommand = new RelayCommand(() => Status = "Přidání nové politiky zatím není implementováno.");
        // Passing false lets a caller build the instance without touching the file system and load
        // later through LoadAsync or RefreshCommand.
        if (loadImmediately)
        {
            // The call is not awaited; LoadAsync catches its own exceptions and reports them
            // through AiActReadiness and ScoreSub.
            LoadAsync();
        }
    }

    // --- Commands ---
    public System.Windows.Input.ICommand RefreshCommand { get; }
    public System.Windows.Input.ICommand OpenComplianceCommand { get; }
    public System.Windows.Input.ICommand AddPolicyCommand { get; }

    public string Status
    {
        get => _status;
        set => Set(ref _status, value, nameof(Status));
    }

    public ObservableCollection<AiActRow> AiAct => _aiAct;
    public ObservableCollection<GuardrailRow> Guardrails => _guardrails;
    public ObservableCollection<PolicyRow> Policies => _policies;
    public ObservableCollection<AuditRow> AuditLog => _auditLog;

    // --- Compliance score & summary ---
    public string Score
    {
        get => _score;
        set => Set(ref _score, value, nameof(Score));
    }

    public string ScoreSub
    {
        get => _scoreSub;
        set => Set(ref _scoreSub, value, nameof(ScoreSub));
    }

    public string PoliciesCount
    {
        get => _policiesCount;
        set => Set(ref _policiesCount, value, nameof(PoliciesCount));
    }

    public string GuardrailsCount
    {
        get => _guardrailsCount;
        set => Set(ref _guardrailsCount, value, nameof(GuardrailsCount));
    }

    public string BlockedCount
    {
        get => _blockedCount;
        set => Set(ref _blockedCount, value, nameof(BlockedCount));
    }

    public string IncidentsCount
    {
        get => _incidentsCount;
        set => Set(ref _incidentsCount, value, nameof(IncidentsCount));
    }

    // --- AI Act coverage table ---
    public string AiActTitle => "Připravenost na EU AI Act (high-risk)";

    /// <summary>Readiness summary from the compliance table.</summary>
    public string AiActReadiness
    {
        get => _aiActReadiness;
        set => Set(ref _aiActReadiness, value, nameof(AiActReadiness));
    }

    public string AiActNote =>
        "Lorrino jako dev nástroj pravděpodobně NENÍ high-risk (minimální riziko). "
        + "Tento přehled je připraven pro Enterprise ujištění a pro nasazení, kde použití spadne do Přílohy III (např. nábor). "
        + "Dokumentace: compliance/ · "
        + "Certifikaci (CE, prohlášení o shodě) dělá člověk / notifikovaná osoba.";

    // --- Loading ---
    public async Task LoadAsync()
    {
        try
        {
            // Yielding first hands control back to the caller, so a call from the constructor
            // returns before any file is read and the rest runs as a continuation.
            await Task.Yield();

            var dir = ComplianceDocs.Resolve();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                AiActReadiness = "Složka compliance/ nebyla nalezena.";
                ScoreSub = "Chybí dokumentace";
                return;
            }

            // Load README source — parse the AI Act matrix
            var readmePath = Path.Combine(dir, "README.md");
            List<AiActRow> rows = new();
            if (File.Exists(readmePath))
            {
                rows.AddRange(ParseReadme(readmePath, dir));
            }

            // An empty result, whether README.md is absent or has no matching table, switches to
            // one row per markdown file.
            if (rows.Count == 0)
            {
                rows.AddRange(ParseFiles(dir));
            }

            _aiAct.Clear();
            foreach (var r in rows)
            {
                _aiAct.Add(r);
            }

            // Order matters: ComputeScore writes GuardrailsCount from the previous guardrail list,
            // and LoadGuardrails then overwrites it with the freshly loaded count.
            ComputeScore(rows);
            LoadGuardrails(Path.Combine(dir, "02-system-rizeni-rizik-cl9.md"));
            LoadPolicies(rows);
            LoadAuditLog();

            // Matches the normalized label, so only rows ParseStatus mapped to "podchyceno" count;
            // for example, 3 such rows out of 8 give "3 z 8 podchyceno v produktu".
            AiActReadiness = rows.Any(r => r.Status.Contains("podchycen", StringComparison.OrdinalIgnoreCase))
                ? $"{rows.Count(r => r.Status.Contains("podchycen", StringComparison.OrdinalIgnoreCase))} z {rows.Count} podchyceno v produktu"
                : $"{rows.Count} dokumentů · žádný zatím podchycen";
        }
        catch (Exception ex)
        {
            AiActReadiness = "Chyba při načítání: " + ex.Message;
            ScoreSub = "Chyba";
        }
    }

    /// <summary>
    /// Rebuilds the list from at most 200 recent entries and colours each by outcome: blocked is
    /// pink-red, failed is yellow, and anything else is green.
    /// </summary>
    private void LoadAuditLog()
    {
        _auditLog.Clear();
        foreach (var e in _audit.ReadRecent(200))
        {
            _auditLog.Add(new AuditRow(
                e.Verb,
                $"{e.Timestamp:dd.MM. HH:mm:ss}  {e.Text}",
                e.Outcome switch
                {
                    "blocked" => "#f38ba8",
                    "failed" => "#f9e2af",
                    _ => "#a6e3a1"
                }));
        }
        // Three hint states: entries shown along with the log directory, logging enabled but still
        // empty, or logging disabled.
        AuditLogHint = _auditLog.Count > 0
            ? $"{_auditLog.Count} posledních záznamů · {_audit.Directory}"
            : _audit.Enabled
                ? "Zatím žádné záznamy — zapisuje se od první akce."
                : "Audit log je vypnutý (Nastavení → Zabezpečení). Zaznamenávají se jen zablokované akce.";
    }

    public string AuditLogHint
    {
        get => _auditLogHint;
        set => Set(ref _auditLogHint, value, nameof(AuditLogHint));
    }

    // --- Compliance matrix from README.md ---
    private static IEnumerable<AiActRow> ParseReadme(string path, string dir)
    {
        // Runs lazily as an iterator, so the file is read only when LoadAsync enumerates it inside
        // its try block. Table rows begin after a line starting "| # | Dokument |" and end at the
        // first blank or non-pipe line.
        var lines = File.ReadAllLines(path);
        bool inTable = false;
        foreach (var line in lines)
        {
            if (line.StartsWith("| # | Dokument |"))
            {
                inTable = true;
                continue;
            }

            if (!inTable)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("|"))
            {
                inTable = false;
                continue;
            }

            // Skips the separator row; any data row whose text contains "---" is skipped as well.
            if (line.Contains("---"))
            {
                continue;
            }

            // Trimming the outer pipes before splitting avoids empty edge cells; for example, "| 2
            // | [Rizika](02-r.md) | čl. 9 | hotovo |" yields four cells.
            var cells = line.Trim('|').Split('|').Select(c => c.Trim()).ToArray();
            if (cells.Length < 4)
            {
                continue;
            }

            var num = cells[0];
            var name = cells[1];
            var article = cells[2];
            var statusCell = cells[3];
            // Uses the link target from the name cell, or else a pattern built from the
            // zero-padded number.
            var fileRaw = ExtractFileName(cells[1]) ?? (num.PadLeft(2, '0') + "-*.md");
            // A matching file on disk wins: "2" pads to "02" and the first "02-*.md" found is
            // used. Only when none exists is the link target, or the pattern string itself,
            // combined with the folder.
            var docPath = Directory.GetFiles(dir, num.Trim().PadLeft(2, '0') + "-*.md").FirstOrDefault() ?? Path.Combine(dir, fileRaw);
            var (label, hex) = ParseStatus(statusCell);
            yield return new AiActRow(article, name, label, hex, docPath);
        }
    }

    private static IEnumerable<AiActRow> ParseFiles(string dir)
    {
        // One row per markdown file except README, in path order, with name, article and status
        // taken from the file's own text.
        var files = Directory.GetFiles(dir, "*.md").OrderBy(f => f);
        foreach (var f in files)
        {
            var stem = Path.GetFileNameWithoutExtension(f);
            if (stem.Equals("README", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var lines = File.ReadAllLines(f);
            // The title is the first "# " heading with leading hashes and whitespace removed, or
            // the file stem when there is none.
            var title = lines.FirstOrDefault(l => l.TrimStart().StartsWith("# "))
                ?.TrimStart('#', ' ', '\t') ?? stem;
            // Keeps the text after the last middle dot, so "02 · Řízení rizik" becomes "Řízení
            // rizik".
            var name2 = title.Contains('·') ? title.Split('·').Last().Trim() : title;
            string? article = ExtractArticle(lines.FirstOrDefault(l => l.Contains("Odpovídá:"))) ?? (stem);
            // Files without a "Stav:" line default to the koncept status.
            var (label2, hex2) = ParseStatus(lines.FirstOrDefault(l => l.Contains("Stav:")) ?? "🟡 koncept");
            yield return new AiActRow(article, name2, label2, hex2, f);
        }
    }

    private static string? ExtractFileName(string mdLink)
    {
        // Returns the target of the first markdown link; for example, "[Rizika](02-r.md)" gives
        // "02-r.md".
        var m = Regex.Match(mdLink, @"\[([^\]]+)\]\(([^\)]+)\)");
        if (!m.Success)
        {
            return null;
        }

        return m.Groups[2].Value;
    }

    private static string? ExtractArticle(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        // Matches čl. X, čl. X, Y or Příl. III
        var m = Regex.Match(line, @"(čl\.\s*\d+(?:\s*,\s*\d+)*|Příl\.?\s*[IVX]+)");
        if (!m.Success)
        {
            return null;
        }

        // Returns only the matched text; for example, "Odpovídá: čl. 9, 10 AI Act" gives "čl. 9,
        // 10".
        return m.Value;
    }

    private static (string Label, string Hex) ParseStatus(string statusCell)
    {
        // Maps free status text to a fixed label and colour. The checks run in order, so text
        // containing both "hotovo" and "chybí" becomes hotovo, and blank input counts as koncept.
        if (string.IsNullOrWhiteSpace(statusCell))
        {
            return ("koncept", ColorFor.Concept);
        }

        var s = statusCell.Trim();
        if (s.Contains("podchycen", StringComparison.OrdinalIgnoreCase))
        {
            return ("podchyceno", ColorFor.Done);
        }

        if (s.Contains("hotovo", StringComparison.OrdinalIgnoreCase))
        {
            return ("hotovo", ColorFor.Done);
        }

        if (s.Contains("šablona", StringComparison.OrdinalIgnoreCase))
        {
            return ("šablona", ColorFor.Template);
        }

        if (s.Contains("ruční", StringComparison.OrdinalIgnoreCase))
        {
            return ("ruční krok", ColorFor.Manual);
        }

        if (s.Contains("chybí", StringComparison.OrdinalIgnoreCase))
        {
            return ("chybí", ColorFor.Missing);
        }

        if (s.Contains("neaplikovateln", StringComparison.OrdinalIgnoreCase))
        {
            return ("neaplikovatelné", ColorFor.Template);
        }

        // Unrecognized text is returned trimmed as its own label with the concept colour, and
        // ComputeScore scores it as 50.
        return s.Contains("koncept", StringComparison.OrdinalIgnoreCase)
            ? ("koncept", ColorFor.Concept)
            : (s, ColorFor.Concept);
    }

    private void ComputeScore(List<AiActRow> rows)
    {
        // Each row is worth 100 points and earns a share by label, and the percentage truncates in
        // integer division. For example, hotovo, koncept and chybí give 150 of 300, which is 50
        // and "Čeká na finalizaci".
        if (rows.Count == 0)
        {
            Score = "0";
            ScoreSub = "Žádné dokumenty";
            return;
        }

        int achieved = 0;
        int totalPossible = 0;

        foreach (var row in rows)
        {
            totalPossible += 100;
            achieved += row.Status switch
            {
                "hotovo" or "podchyceno" => 100,
                "ruční krok" => 75,
                "koncept" => 50,
                "šablona" or "neaplikovatelné" => 25,
                "chybí" => 0,
                _ => 50,
            };
        }

        var pct = totalPossible > 0 ? achieved * 100 / totalPossible : 0;
        Score = pct.ToString();
        ScoreSub = pct switch
        {
            >= 80 => "Vynikající shoda",
            >= 60 => "Dobrá připravenost",
            >= 40 => "Čeká na finalizaci",
            _ => "Zatím v konceptu"
        };

        // Policies count = docs marked podchycen or hotovo
        var policies = rows.Count(r => r.Status is "podchyceno" or "hotovo");
        PoliciesCount = policies.ToString();
        GuardrailsCount = _guardrails.Count.ToString();
        // Blocked and incident counts are set to zero here regardless of the rows.
        BlockedCount = "0";
        IncidentsCount = "0";
    }

    /// <summary>Load guardrails from the risk table ("| ID | Riziko |") in 02-system-rizeni-rizik-cl9.md.</summary>
    private void LoadGuardrails(string path)
    {
        // Cleared before the file check, so a missing file leaves an empty list, and the early
        // return leaves GuardrailsCount unchanged.
        _guardrails.Clear();
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var lines = File.ReadAllLines(path);
            bool inTable = false;
            foreach (var line in lines)
            {
                // The risk table starts after the "| ID | Riziko |" header and ends at the first
                // blank or non-pipe line, the same way as the README matrix.
                if (line.StartsWith("| ID | Riziko |"))
                {
                    inTable = true;
                    continue;
                }

                if (!inTable)
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("|"))
                {
                    inTable = false;
                    continue;
                }

                if (line.Contains("---"))
                {
                    continue;
                }

                var cells = line.Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                // Needs at least seven cells; the seventh holds the mitigation status shown as the
                // row's detail.
                if (cells.Length < 7)
                {
                    continue;
                }

                var id = cells[0];
                var risk = cells[1];
                var mitigStatus = cells[6];

                // Risks with an empty mitigation status, or one containing an em dash, are left
                // out.
                if (string.IsNullOrWhiteSpace(mitigStatus) || mitigStatus.Contains("—"))
                {
                    continue;
                }

                _guardrails.Add(new GuardrailRow(
                    $"{id}: {risk}",
                    mitigStatus,
                    false,
                    "#94e2d5"));
            }
        }
        catch
        {
        }

        // Read errors are swallowed, rows added before the failure remain, and the count is still
        // updated.
        GuardrailsCount = _guardrails.Count.ToString();
    }

    private void LoadPolicies(List<AiActRow> rows)
    {
        _policies.Clear();
        foreach (var r in rows)
        {
            // A policy is on only for rows labelled podchyceno or hotovo, the same rule
            // ComputeScore uses for PoliciesCount.
            var on = r.Status is "podchyceno" or "hotovo";
            _policies.Add(new PolicyRow(Path.GetFileName(r.Doc) ?? r.Name, on));
        }
    }

    /// <summary>Status color constants.</summary>
    private static class ColorFor
    {
        /// <summary>
        /// Done green equals the audit colour for successful entries, and Missing matches the one
        /// for blocked entries.
        /// </summary>
        public const string Done = "#a6e3a1";
        public const string Concept = "#f9e2af";
        public const string Manual = "#cba6f7";
        public const string Template = "#6c7086";
        public const string Missing = "#f38ba8";
    }
}
