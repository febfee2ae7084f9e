/*
 * Manages per-phase verification files under a planning folder's evidence directory. It lists them
 * with metadata, copies new files in without overwriting, opens and deletes them, and formats
 * sizes and icons for display. AddFile writes into the phase-N folder layout that PhaseOf turns
 * back into a label for List.
 */
using Lorrino.Services.Platform;

namespace Lorrino.Services;

/// <summary>Verification files of a project kept under <c>.planning/evidence/</c>, one folder per phase.</summary>
public sealed class EvidenceService
{
    /// <summary>
    /// Extension is lower-cased and keeps its dot; Phase is the label from PhaseOf.
    /// </summary>
    public sealed record EvidenceItem(string Path, string FileName, string Extension, long SizeBytes, DateTime Modified, string Phase);

    /// <summary>Every file under the evidence folder, newest first; its first folder names the phase ("phase-3" gives "Phase 3").</summary>
    public IEnumerable<EvidenceItem> List(string planningPath)
    {
        var root = System.IO.Path.Combine(planningPath, "evidence");
        if (!Directory.Exists(root)) return Array.Empty<EvidenceItem>();
        return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => new FileInfo(f))
            .Select(fi => new EvidenceItem(fi.FullName, fi.Name, fi.Extension.ToLowerInvariant(), fi.Length,
                fi.LastWriteTime, PhaseOf(System.IO.Path.GetRelativePath(root, fi.FullName))))
            .OrderByDescending(i => i.Modified)
            .ToList();
    }

    private static string PhaseOf(string relativePath)
    {
        var parts = relativePath.Split(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        // A file directly in the evidence root has one part and gets the dash; a folder not
        // starting with phase- is used as is, so phase-12/log.txt gives Phase 12 and misc/a.png
        // gives misc.
        if (parts.Length < 2) return "—";
        var folder = parts[0];
        return folder.StartsWith("phase-", StringComparison.OrdinalIgnoreCase) ? "Phase " + folder["phase-".Length..] : folder;
    }

    /// <summary>Copies the file into <c>evidence/phase-N/</c>; a clash gets " (1)", " (2)" … before the extension.</summary>
    public string AddFile(string planningPath, int phase, string sourceFile)
    {
        var dir = System.IO.Path.Combine(planningPath, "evidence", "phase-" + phase);
        Directory.CreateDirectory(dir);
        var stem = System.IO.Path.GetFileNameWithoutExtension(sourceFile);
        var ext = System.IO.Path.GetExtension(sourceFile);
        var dest = System.IO.Path.Combine(dir, stem + ext);
        // Probes numbered names until one is free: with shot.png and shot (1).png present, the
        // copy lands in shot (2).png.
        for (int i = 1; File.Exists(dest); i++)
            dest = System.IO.Path.Combine(dir, $"{stem} ({i}){ext}");
        File.Copy(sourceFile, dest);
        return dest;
    }

    public void Open(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        ShellIntegration.Open(path);
    }

    /// <summary>Deletes only files lying under a <c>.planning/evidence</c> folder.</summary>
    public bool Remove(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        var full = System.IO.Path.GetFullPath(path);
        var marker = System.IO.Path.DirectorySeparatorChar + System.IO.Path.Combine(".planning", "evidence") + System.IO.Path.DirectorySeparatorChar;
        // GetFullPath resolves relative segments first; the path must then contain the .planning
        // then evidence segment pair between separators, ignoring case, and name an existing file,
        // or false comes back without deleting.
        if (!full.Contains(marker, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) return false;
        try { File.Delete(full); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    public static string FormatSize(long bytes)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // Thresholds step by 1024, so 1536 bytes gives 1.5 KB; the invariant culture keeps the dot
        // as the decimal separator.
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0", ci) + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("0.0", ci) + " MB";
        return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", ci) + " GB";
    }

    /// <summary>
    /// Accepts an extension with or without its dot, and null; unlisted extensions get the
    /// paperclip.
    /// </summary>
    public static string GetIconForExtension(string ext) => (ext ?? "").TrimStart('.').ToLowerInvariant() switch
    {
        "png" or "jpg" or "jpeg" or "gif" or "webp" or "bmp" or "svg" => "🖼️",
        "log" or "txt" or "out" => "📄",
        "json" => "📋",
        "md" => "📝",
        "pdf" => "📕",
        "mp4" or "webm" or "mov" => "🎬",
        "zip" or "7z" or "tar" or "gz" => "🗜️",
        _ => "📎",
    };
}
