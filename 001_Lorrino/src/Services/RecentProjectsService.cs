/*
 * Keeps a list of recently opened projects in a JSON file under the user's application-data
 * folder, capped at ten entries. Paths are normalized so that different spellings of one folder
 * compare equal, ignoring case. Load reads the file and passes it through Merge, which collapses
 * duplicates and sorts newest first. AddOrUpdate, UpdateLastAgent and Remove change the caller's
 * list in place, save it, and return that same list. Read and write failures are swallowed: Load
 * then yields an empty list and Save does nothing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrino.Services;

/// <summary>
/// Evidence posledních projektů v %AppData%\Lorrino\recent.json s atomickým zápisem.
/// </summary>
public sealed class RecentProjectsService
{
    private const int MaxEntries = 10;

    private static readonly string AppDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorrino");
    private static readonly string FilePath = Path.Combine(AppDir, "recent.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull // LastAgent dřív nemusí existovat
    };

    public record RecentEntry(string Name, string Path, DateTime LastOpened, string StatusSummary,
        string? LastAgent = null);

    /// <summary>Plná cesta bez koncových oddělovačů; kořen jednotky (např. "C:\") se zachovává.</summary>
    public static string NormalizePath(string path)
    {
        // Blank input gives an empty string instead of throwing.
        if (string.IsNullOrWhiteSpace(path)) return "";
        try
        {
            var full = System.IO.Path.GetFullPath(path.Trim());
            var root = System.IO.Path.GetPathRoot(full) ?? "";
            // A bare root such as "C:\" equals its own root, so it is returned with its separator;
            // trimming it would give "C:", which is a drive-relative path.
            if (root.Length > 0 && string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
                return full; // kořen jednotky — trailing separator je součástí
            var trimmed = full.TrimEnd(System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar);
            return trimmed.Length == 0 ? full : trimmed;
        }
        catch
        {
            // If GetFullPath throws, for example on invalid characters, the path is only trimmed
            // and is not made absolute.
            return path.Trim().TrimEnd('\\', '/');
        }
    }

    public static bool SamePath(string a, string b) =>
        string.Equals(NormalizePath(a), NormalizePath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Deterministické sloučení: duplikáty (shodná normalizovaná cesta), novější LastOpened
    /// vyhrává, Status/LastAgent se nezhorší (prázdná hodnota nepřebije neprázdnou); výsledek max 10 nejnovějších.</summary>
    public static List<RecentEntry> Merge(IEnumerable<RecentEntry> entries)
    {
        var result = new List<RecentEntry>();
        foreach (var raw in entries)
        {
            // Normalizing before comparing puts "C:\proj\" and "c:\proj" into one slot.
            var e = raw with { Path = NormalizePath(raw.Path) };
            int idx = result.FindIndex(x => string.Equals(x.Path, e.Path, StringComparison.OrdinalIgnoreCase));
            if (idx < 0)
            {
                result.Add(e);
                continue;
            }
            var kept = result[idx];
            // On equal LastOpened the entry already kept wins, so the earlier one in input order
            // survives. Example: kept at 10:00, incoming at 10:05 → incoming wins, and its empty
            // StatusSummary is filled from the 10:00 entry.
            var winner = e.LastOpened > kept.LastOpened ? e : kept;
            var loser = ReferenceEquals(winner, kept) ? e : kept;
            result[idx] = winner with
            {
                LastAgent = string.IsNullOrEmpty(winner.LastAgent) ? loser.LastAgent : winner.LastAgent,
                StatusSummary = string.IsNullOrEmpty(winner.StatusSummary) ? loser.StatusSummary : winner.StatusSummary
            };
        }
        // Sorted newest first before trimming, so only the ten most recent survive.
        result.Sort((x, y) => y.LastOpened.CompareTo(x.LastOpened));
        if (result.Count > MaxEntries)
            result.RemoveRange(MaxEntries, result.Count - MaxEntries);
        return result;
    }

    public List<RecentEntry> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return [];
            // Running the file through Merge also collapses duplicates that a hand edit or an
            // older write left behind.
            return Merge(JsonSerializer.Deserialize<List<RecentEntry>>(File.ReadAllText(FilePath), JsonOpts) ?? []);
        }
        catch
        {
            return [];
        }
    }

    public void Save(IEnumerable<RecentEntry> entries)
    {
        try
        {
            Directory.CreateDirectory(AppDir);
            // The copy keeps the caller's sequence untouched; unlike Merge, this keeps input order
            // and trims only by position.
            var list = new List<RecentEntry>(entries);
            if (list.Count > MaxEntries)
                list.RemoveRange(MaxEntries, list.Count - MaxEntries);
            var json = JsonSerializer.Serialize(list, JsonOpts);
            AtomicFile.WriteAllText(FilePath, json);   // atomický zápis
        }
        catch
        {
            /* zápisové selhání není fatální */
        }
    }

    /// <summary>Přidá/aktualizuje záznam pro <paramref name="path"/> (první v seznamu, ořízneno na 10).</summary>
    public List<RecentEntry> AddOrUpdate(List<RecentEntry> current, string name, string path, string statusSummary,
        string? lastAgent = null)
    {
        // Built from UTC ticks, so the value is UTC time while its Kind is Unspecified.
        var now = new DateTime(DateTime.UtcNow.Ticks);
        path = NormalizePath(path);
        string? preservedAgent = lastAgent;
        // Every entry with the same path is removed, duplicates included. When no new agent is
        // given, the agent from the first match that has one is kept; later matches do not replace
        // it.
        current.RemoveAll(e =>
        {
            if (SamePath(e.Path, path))
            {
                // zachovej existující lastAgent, pokud nový parametr je null (nepřepisuj tím, kdo to zrovna nepustil)
                if (string.IsNullOrEmpty(preservedAgent)) preservedAgent = e.LastAgent;
                return true;
            }
            return false;
        });
        // Inserting at index 0 keeps the list newest first without sorting it again.
        current.Insert(0, new RecentEntry(name, path, now, statusSummary, preservedAgent));
        if (current.Count > MaxEntries)
            current.RemoveRange(MaxEntries, current.Count - MaxEntries);
        Save(current);
        return current;
    }

    /// <summary>Aktualizuje pouze LastAgent daného projektu a uloží (best-effort).</summary>
    public List<RecentEntry> UpdateLastAgent(List<RecentEntry> current, string path, string agent)
    {
        for (int i = 0; i < current.Count; i++)
        {
            // Only the first match is updated; if nothing matches, the list is still saved
            // unchanged.
            if (SamePath(current[i].Path, path))
            {
                current[i] = current[i] with { LastAgent = agent };
                break;
            }
        }
        Save(current);
        return current;
    }

    public List<RecentEntry> Remove(List<RecentEntry> current, string path)
    {
        // Every entry matching the path is removed, not just the first.
        current.RemoveAll(e => SamePath(e.Path, path));
        Save(current);
        return current;
    }
}
