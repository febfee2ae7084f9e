using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrino.Services
{
    /// <summary>
    /// Perzistentní outbox pro události runu (ACP_EVENTS_HANDOFF foundation).
    /// 
    /// Zapisovatel přidává řádky JSONL do souboru na disku — bez růstu RAM
    /// ani ztráty při delším výpadku sítě. Odesílatel čte pending
    /// řádky a po potvrzení je označí sent=true. Když je vše odesláno,
    /// soubor lze smazat.
    /// 
    /// Formát souboru: NDJSON, jeden Entry na řádek:
    ///   {"seq":42,"kind":"chunk","payload":{...},"sent":false}
    /// 
    /// Souborový přístup je izolován tady.
    /// </summary>
    public sealed class RunEventQueue
    {
        private readonly string _path;
        private readonly object _gate = new();
        private long _lastSeq;

        public static string DefaultDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Lorrino", "run-queue");

        public RunEventQueue(string runId, string? directory = null)
        {
            var dir = directory ?? DefaultDirectory;
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, SafeFileName(runId) + ".jsonl");
            // The sequence resumes after the highest seq already on disk, so seqs stay increasing
            // across restarts. An empty or missing file starts at 1; an unreadable one throws.
            _lastSeq = ReadAll(strict: true).Select(e => e.Seq).DefaultIfEmpty(0L).Max();
        }

        /// <summary>Append nové události. Payload jakýkoli objekt, serializuje se do JSON.</summary>
        public long Enqueue(string kind, object? payload = null)
        {
            lock (_gate)
            {
                // Increment and append happen under the same lock, so concurrent Enqueue calls get
                // distinct seqs and write whole lines.
                var seq = ++_lastSeq;
                var element = ToElement(payload);
                AppendLine(new Entry(seq, kind, element, Sent: false));
                return seq;
            }
        }

        /// <summary>Pending-only snapshot pro odesílání (vrací jen nepotvrzené seqs).</summary>
        public IReadOnlyList<Entry> Pending(int limit = 200)
        {
            lock (_gate)
            {
                return ReadAll().Where(e => !e.Sent).OrderBy(e => e.Seq).Take(limit).ToList();
            }
        }

        public void MarkSent(IEnumerable<long> seqs)
        {
            var done = new HashSet<long>(seqs);
            if (done.Count == 0) return;
            lock (_gate)
            {
                // Přepiš celý soubor s aktualizovaným sent flagem. A read error throws here instead
                // of rewriting the file empty.
                var all = ReadAll(strict: true).Select(e => done.Contains(e.Seq) ? e with { Sent = true } : e)
                                 .OrderBy(e => e.Seq);
                // The whole file is rewritten atomically, so a crash mid-write cannot leave a half
                // file. Entries not in the given set keep their flag, unknown seqs are ignored,
                // and corrupt lines are dropped by ReadAll.
                AtomicFile.WriteAllText(_path, string.Join("\n", all.Select(Serialize)) + "\n");
            }
        }

        /// <summary>True když všechny záznamy mají Sent=true (nebo soubor neexistuje).</summary>
        public bool IsDrained
        {
            // Unreadable or missing files read as empty, so they also count as drained.
            get { return Pending(1).Count == 0; }
        }

        /// <summary>Bezpečně smaže soubor. Volat jen na drainu nebo terminal cleanup.</summary>
        public void Delete()
        {
            lock (_gate)
            {
                try { if (File.Exists(_path)) File.Delete(_path); }
                catch { /* best effort */ }
            }
        }

        /// <summary>Smaže queue soubory, které jsou celé odeslané nebo starší než retenční doba —
        /// startup safety net pro queue, kterou Delete() nestačil uklidit.
        /// Best-effort, nikdy nehází.</summary>
        public static int CleanupDrained(TimeSpan olderThan, string? directory = null)
        {
            var dir = directory ?? DefaultDirectory;
            if (!Directory.Exists(dir)) return 0;

            var deleted = 0;
            foreach (var path in Directory.EnumerateFiles(dir, "*.jsonl"))
            {
                try
                {
                    // A file is deleted when either test holds. An empty or all-corrupt file
                    // counts as drained, since All on an empty list is true.
                    var old = DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > olderThan;
                    var drained = ParseLines(File.ReadAllLines(path)).All(e => e.Sent);
                    if (!old && !drained) continue;
                    File.Delete(path);
                    deleted++;
                }
                catch { /* best effort */ }
            }
            // Sirotčí .cursor soubory bez .jsonl parťáka (queue smazaná dřív)
            foreach (var cursor in Directory.EnumerateFiles(dir, "*.cursor"))
            {
                try
                {
                    // A cursor is kept while a .jsonl with the same base name exists.
                    if (File.Exists(Path.ChangeExtension(cursor, ".jsonl"))) continue;
                    File.Delete(cursor);
                }
                catch { }
            }
            return deleted;
        }

        // --- Vnitřní IO ---

        private List<Entry> ReadAll(bool strict = false)
        {
            try
            {
                if (!File.Exists(_path)) return new List<Entry>();
                return ParseLines(File.ReadAllLines(_path));
            }
            catch when (!strict) { return new List<Entry>(); }
        }

        /// <summary>Naparsuje NDJSON řádky; soft-fail = přeskočit rozbité řádky.</summary>
        private static List<Entry> ParseLines(IEnumerable<string> lines)
        {
            var list = new List<Entry>();
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var entry = JsonSerializer.Deserialize<Entry>(line, JsonOpts);
                    if (entry is not null) list.Add(entry);
                }
                catch { /* skip rozbité řádky */ }
            }
            return list;
        }

        private void AppendLine(Entry entry)
        {
            // An append failure is swallowed, yet the seq is still returned and consumed, so that
            // event is lost.
            try { File.AppendAllText(_path, Serialize(entry) + "\n"); }
            catch { /* best effort */ }
        }

        private static string Serialize(Entry entry) =>
            JsonSerializer.Serialize(entry, JsonOpts);

        private static JsonElement ToElement(object? payload)
        {
            // Null payloads, or ones that fail to serialize, are stored as an empty object. Clone
            // lets the element outlive its JsonDocument.
            if (payload is null) return JsonDocument.Parse("{}").RootElement.Clone();
            try { return JsonSerializer.SerializeToElement(payload, JsonOpts); }
            catch { return JsonDocument.Parse("{}").RootElement.Clone(); }
        }

        private static string SafeFileName(string runId)
        {
            // Soft-clean pro filesystem.
            var invalid = Path.GetInvalidFileNameChars();
            var cleaned = new string(runId.Where(c => Array.IndexOf(invalid, c) < 0).ToArray());
            // If the run id is only invalid characters, the file name falls back to "run", so such
            // runs share one file.
            return string.IsNullOrWhiteSpace(cleaned) ? "run" : cleaned;
        }

        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public sealed record Entry(
            [property: JsonPropertyName("seq")] long Seq,
            [property: JsonPropertyName("kind")] string Kind,
            [property: JsonPropertyName("payload")] JsonElement Payload,
            [property: JsonPropertyName("sent")] bool Sent);
    }
}
