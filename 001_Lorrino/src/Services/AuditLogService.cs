/*
 * Appends audit entries as one JSON object per line to a per-month file and reads the newest
 * entries back. Agent, Git and Security entries are written only while Enabled is true, but
 * Blocked entries are written regardless. Text passes through SensitiveDataMasker.MaskIf before
 * serialization. I/O and permission errors are swallowed on both paths, so a failed write loses
 * the entry and a failed read returns what was gathered so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Linq;

namespace Lorrino.Services;

/// <summary>
/// Writes a local audit log of agent prompts/commands and Git actions to JSONL files
/// (one per month) under the user profile. Sensitive values are masked via
/// <see cref="SensitiveDataMasker"/> before being written.
/// </summary>
public sealed class AuditLogService
{
    private readonly string _dir;
    public bool Enabled { get; set; }
    private readonly object _lock = new();
    public bool MaskSensitive { get; set; } = true;

    public AuditLogService(string? dir = null)
    {
        _dir = dir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorrino", "audit");
    }
    public string Directory => _dir;

    public void Agent(string verb, string text, string outcome = "ok") => Write("agent", verb, text, outcome);
    public void Git(string verb, string text, string outcome = "ok") => Write("git", verb, text, outcome);
    public void Security(string verb, string text, string outcome = "ok") => Write("security", verb, text, outcome);
    /// <summary>
    /// Calls WriteCore directly, skipping the Enabled check in Write.
    /// </summary>
    public void Blocked(string verb, string text) => WriteCore("security", verb, text, "blocked");
    private void Write(string category, string verb, string text, string outcome) { if (!Enabled) return; WriteCore(category, verb, text, outcome); }
    private void WriteCore(string category, string verb, string text, string outcome)
    {
        var entry = new AuditEntry(DateTimeOffset.Now, category, verb, SensitiveDataMasker.MaskIf(MaskSensitive, text), outcome);
        try
        {
            // The lock only serializes appends made through this instance.
            lock (_lock)
            {
                System.IO.Directory.CreateDirectory(_dir);
                var line = JsonSerializer.Serialize(entry) + Environment.NewLine;
                File.AppendAllText(CurrentFile(), line, Encoding.UTF8);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Uses the local month in invariant "yyyy-MM" form, so ordinal name order matches month order.
    /// </summary>
    internal string CurrentFile() => Path.Combine(_dir, "audit-" + DateTime.Now.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture) + ".jsonl");

    public IReadOnlyList<AuditEntry> ReadRecent(int count = 200)
    {
        var list = new List<AuditEntry>();
        try
        {
            if (!System.IO.Directory.Exists(_dir)) return list;
            // Newest month first, because the names sort descending.
            var files = System.IO.Directory.EnumerateFiles(_dir, "audit-*.jsonl").OrderByDescending(f => f, StringComparer.Ordinal);
            foreach (var f in files)
            {
                foreach (var line in ReadLinesFromEnd(f))
                {
                    var e = TryParse(line);
                    if (e is not null) list.Add(e);
                    // Only parsed entries count toward the limit, so malformed lines are skipped
                    // without using up the count.
                    if (list.Count >= count) return list;
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return list;
    }
    /// <summary>
    /// Lazy iterator that opens and reads the file on the first MoveNext and yields non-blank lines
    /// last-first.
    /// </summary>
    private static IEnumerable<string> ReadLinesFromEnd(string path)
    {
        string[] lines;
        try
        {
            // The share flags let the file be read while it is still open for appending.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            lines = sr.ReadToEnd().Split('\n');
        }
        catch (IOException) { yield break; }
        catch (UnauthorizedAccessException) { yield break; }
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            // Trim strips the '\r' that a CRLF newline leaves after splitting on '\n'.
            var t = lines[i].Trim();
            if (t.Length > 0) yield return t;
        }
    }
    internal static AuditEntry? TryParse(string line)
    {
        // Malformed JSON yields null, which callers skip.
        try { return JsonSerializer.Deserialize<AuditEntry>(line); } catch (JsonException) { return null; }
    }
}
