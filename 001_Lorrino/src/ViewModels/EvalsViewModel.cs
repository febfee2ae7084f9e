/*
 * Loads saved evaluation reports from the project's .planning/evals folder and turns them into
 * display rows, bars and summary figures. LoadEvals checks the root and the folder, clears the
 * three collections and reads each *.json file in sorted name order. It hands each parsed node to
 * ReadEvalJson, which adds suites, bars and datasets through the TryRead helpers and sums pass and
 * fail counts into running totals. Those totals yield one accuracy figure. Each empty or missing
 * case ends in ClearEmptyState, which restores the placeholder texts the fields start with.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Input;

namespace Lorrino.ViewModels;

public sealed class EvalsViewModel : ObservableObject
{
    /// <summary>
    /// Root from the last LoadEvals call. Both commands reload from it, and while it is still null
    /// they pass an empty string, which produces the no-project status.
    /// </summary>
    private string? _projectRoot;

    /// <summary>
    /// These starting values match what ClearEmptyState writes, so a fresh view model and an
    /// emptied one show the same placeholders.
    /// </summary>
    private string _accuracy = "—";
    private string _accuracyDelta = "No eval runs available";
    private string _safety = "—";
    private string _safetyDelta = "No safety evaluations available";
    private string _regressions = "—";
    private string _regressionsDelta = "No regressions available";
    private string _status = "Evaly vyžadují uložený report v .planning/evals/ — zatím žádný není.";

    public string Accuracy { get => _accuracy; set => Set(ref _accuracy, value); }
    public string AccuracyDelta { get => _accuracyDelta; set => Set(ref _accuracyDelta, value); }

    public string Safety { get => _safety; set => Set(ref _safety, value); }
    public string SafetyDelta { get => _safetyDelta; set => Set(ref _safetyDelta, value); }

    public string Regressions { get => _regressions; set => Set(ref _regressions, value); }
    public string RegressionsDelta { get => _regressionsDelta; set => Set(ref _regressionsDelta, value); }

    public ICommand RunEvalsCommand { get; }
    public ICommand RefreshCommand { get; }

    public string Status { get => _status; set => Set(ref _status, value); }

    public ObservableCollection<EvalBar> Bars { get; } = new();

    public ObservableCollection<EvalSuiteRow> Suites { get; } = new();

    public ObservableCollection<EvalDatasetRow> Datasets { get; } = new();

    public EvalsViewModel()
    {
        RunEvalsCommand = new RelayCommand(OnRunEvals);
        RefreshCommand = new RelayCommand(OnRefreshEvals);
    }

    public void RefreshEvals(string projectRoot) => LoadEvals(projectRoot);

    public void LoadEvals(string projectRoot)
    {
        _projectRoot = projectRoot;
        if (string.IsNullOrWhiteSpace(projectRoot) || !Directory.Exists(projectRoot))
        {
            ClearEmptyState();
            Status = "Žádný projekt — otevři nebo vytvoř projekt.";
            return;
        }

        var evalsDir = Path.Combine(projectRoot, ".planning", "evals");
        if (!Directory.Exists(evalsDir))
        {
            ClearEmptyState();
            return;
        }

        try
        {
            var files = Directory.EnumerateFiles(evalsDir, "*.json").ToList();
            if (files.Count == 0)
            {
                ClearEmptyState();
                return;
            }

            Suites.Clear();
            Datasets.Clear();
            Bars.Clear();

            int totalPass = 0;
            int totalFail = 0;

            // Files are read in name order, so rows appear in a stable sequence. A file that fails
            // to read or parse is skipped and does not stop the remaining files.
            foreach (var file in files.OrderBy(f => f))
            {
                try
                {
                    var json = JsonNode.Parse(File.ReadAllText(file));
                    if (json is null) continue;
                    // The totals are passed by ref, so each file adds to sums that run across all
                    // files rather than per file.
                    ReadEvalJson(json, file, ref totalPass, ref totalFail);
                }
                catch { /* skip malformed */ }
            }

            if (Suites.Count > 0)
            {
                int total = totalPass + totalFail;
                // Worked example: 45 passes and 5 fails give 100.0 * 45 / 50 = 90.0, shown as
                // "90.0 %" with the delta "45 ✓ / 5 ✗". The guard returns 0 instead of dividing
                // when the total is zero.
                double accuracy = total > 0 ? (100.0 * totalPass / total) : 0;
                string accuracyText = $"{accuracy:F1} %";
                string deltaText = $"{totalPass} ✓ / {totalFail} ✗";
                Accuracy = accuracyText;
                AccuracyDelta = deltaText;
                // The safety and regressions cards receive the same accuracy text and counts as
                // the accuracy card.
                Safety = accuracyText;
                SafetyDelta = deltaText;
                Regressions = accuracyText;
                RegressionsDelta = deltaText;
                Status = $"Načteno {Suites.Count} eval suity.";
            }
            else
            {
                // The empty state keeps the bars and datasets just read.
                var (datasets, bars) = (Datasets.ToList(), Bars.ToList());
                // ClearEmptyState wipes all three collections, so the copies taken just before are
                // put back afterwards. This leaves placeholder figures while the bars and datasets
                // stay visible.
                ClearEmptyState();
                foreach (var dataset in datasets) Datasets.Add(dataset);
                foreach (var bar in bars) Bars.Add(bar);
            }

            // Whenever any bars or datasets were read, this replaces the suite-count status set
            // above.
            if (Datasets.Count > 0 || Bars.Count > 0)
                Status = $"Načteno {Suites.Count} suity, {Datasets.Count} datasety, {Bars.Count} sloupce.";
        }
        catch (Exception ex)
        {
            Status = "Chyba při načítání evalů: " + ex.Message;
            ClearEmptyState();
        }
    }

    private void OnRunEvals() => RefreshEvals(_projectRoot ?? "");
    private void OnRefreshEvals() => RefreshEvals(_projectRoot ?? "");

    private void ClearEmptyState()
    {
        Suites.Clear();
        Datasets.Clear();
        Bars.Clear();
        Accuracy = "—";
        AccuracyDelta = "No eval runs available";
        Safety = "—";
        SafetyDelta = "No safety evaluations available";
        Regressions = "—";
        RegressionsDelta = "No regressions available";
        Status = "Evaly vyžadují uložený report v .planning/evals/ — zatím žádný není.";
    }

    /// <summary>
    /// Accepts two shapes. In a root array, each item is tried as a suite, a bar and a dataset, and
    /// one item can count as all three. A root object may itself be a suite and may also carry
    /// suites, bars and datasets arrays, whose items are tried only as their own kind. The file
    /// name without its extension names any suite that lacks a name.
    /// </summary>
    private void ReadEvalJson(JsonNode json, string filePath, ref int totalPass, ref int totalFail)
    {
        var defaultName = Path.GetFileNameWithoutExtension(filePath) ?? "eval";

        if (json is JsonArray rootArray)
        {
            foreach (var item in rootArray)
            {
                if (TryReadSuite(item, defaultName, out var suite))
                {
                    Suites.Add(suite!);
                    totalPass += suite!.Pass;
                    totalFail += suite.Fail;
                }
                if (TryReadBar(item, out var bar))
                    Bars.Add(bar!);
                if (TryReadDataset(item, out var dataset))
                    Datasets.Add(dataset!);
            }
        }
        else if (json is JsonObject root)
        {
            if (TryReadSuite(json, defaultName, out var suite))
            {
                Suites.Add(suite!);
                totalPass += suite!.Pass;
                totalFail += suite.Fail;
            }

            if (root["suites"] is JsonArray suitesArr)
            {
                foreach (var item in suitesArr)
                {
                    if (TryReadSuite(item, defaultName, out var s))
                    {
                        Suites.Add(s!);
                        totalPass += s!.Pass;
                        totalFail += s.Fail;
                    }
                }
            }

            if (root["bars"] is JsonArray barsArr)
            {
                foreach (var item in barsArr)
                {
                    if (TryReadBar(item, out var bar))
                        Bars.Add(bar!);
                }
            }

            if (root["datasets"] is JsonArray datasetsArr)
            {
                foreach (var item in datasetsArr)
                {
                    if (TryReadDataset(item, out var ds))
                        Datasets.Add(ds!);
                }
            }
        }
    }

    private static bool TryReadSuite(
        JsonNode? node,
        string defaultName,
        out EvalSuiteRow? suite)
    {
        suite = null;
        if (node is not JsonObject obj) return false;

        int? pass = GetJsonInt(obj["pass"]);
        int? fail = GetJsonInt(obj["fail"]);
        // A missing pass or fail counts as zero. An object with both counts zero or absent is not
        // a suite, so bar or dataset objects without counts never become empty suite rows.
        if ((pass ?? 0) == 0 && (fail ?? 0) == 0) return false;

        var name = GetJsonString(obj["name"]) ?? defaultName;
        var time = GetJsonString(obj["time"]) ?? "—";
        var color = GetJsonString(obj["color"]);
        // The default colour is chosen by majority: pass 3 and fail 5 give the second colour. A
        // tie counts as passing.
        if (string.IsNullOrWhiteSpace(color))
            color = (pass ?? 0) >= (fail ?? 0) ? "#a6e3a1" : "#f38ba8";

        suite = new EvalSuiteRow(name, pass ?? 0, fail ?? 0, time, color);
        return true;
    }

    private static bool TryReadBar(
        JsonNode? node,
        out EvalBar? bar)
    {
        bar = null;
        if (node is not JsonObject obj) return false;

        double? height = GetJsonDouble(obj["height"]);
        // Only a positive numeric height makes a bar. Zero, negative, missing or non-numeric
        // values are dropped.
        if (height is null || height <= 0) return false;

        var color = GetJsonString(obj["color"]) ?? "#89b4fa";
        bar = new EvalBar(height.Value, color);
        return true;
    }

    private static bool TryReadDataset(
        JsonNode? node,
        out EvalDatasetRow? dataset)
    {
        dataset = null;
        if (node is not JsonObject obj) return false;

        var name = GetJsonString(obj["name"]);
        if (string.IsNullOrWhiteSpace(name)) return false;

        // Count and updated are kept as text, so a JSON number such as 1200 becomes "1200" through
        // GetJsonString.
        var count = GetJsonString(obj["count"]) ?? "—";
        var updated = GetJsonString(obj["updated"]) ?? "—";
        dataset = new EvalDatasetRow(name, count, updated);
        return true;
    }

    /// <summary>
    /// Turns any node into text. A JSON value is tried as string, int, double and bool, each
    /// written with the invariant culture, so 12.5 becomes "12.5" and true becomes "True". Anything
    /// else falls back to the node's ToString, where a literal "null" gives null and one pair of
    /// surrounding quotes is stripped.
    /// </summary>
    private static string? GetJsonString(JsonNode? node)
    {
        if (node is null) return null;
        if (node is JsonValue value)
        {
            if (value.TryGetValue<string>(out var s)) return s;
            if (value.TryGetValue<int>(out var i)) return i.ToString(CultureInfo.InvariantCulture);
            if (value.TryGetValue<double>(out var d)) return d.ToString(CultureInfo.InvariantCulture);
            if (value.TryGetValue<bool>(out var b)) return b.ToString(CultureInfo.InvariantCulture);
        }
        var text = node.ToString() ?? "null";
        if (text == "null") return null;
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
            text = text[1..^1];
        return text;
    }

    private static int? GetJsonInt(JsonNode? node)
    {
        if (node is JsonValue v)
        {
            if (v.TryGetValue<int>(out var i)) return i;
            // The cast truncates a fractional number, so 2.9 gives 2.
            if (v.TryGetValue<double>(out var d)) return (int)d;
        }
        // As a last resort, the text form is parsed with the invariant culture, so a quoted "42"
        // gives 42. Anything unparseable gives null.
        if (int.TryParse(GetJsonString(node), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        return null;
    }

    private static double? GetJsonDouble(JsonNode? node)
    {
        if (node is JsonValue v)
        {
            if (v.TryGetValue<double>(out var d)) return d;
            if (v.TryGetValue<int>(out var i)) return i;
        }
        // Works in the same order as GetJsonInt but tries double first, so a quoted "3.5" parses
        // to 3.5 and an integer 4 becomes 4.0.
        if (double.TryParse(GetJsonString(node), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        return null;
    }
}
