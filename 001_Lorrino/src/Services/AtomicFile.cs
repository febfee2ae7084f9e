namespace Lorrino.Services;

/// <summary>Writes a file through a temporary sibling and a rename, so a crash never leaves it half written.</summary>
public static class AtomicFile
{
    public static bool WriteAllText(string path, string text) =>
        Write(path, tmp => File.WriteAllText(tmp, text));

    public static bool WriteAllLines(string path, IEnumerable<string> lines) =>
        Write(path, tmp => File.WriteAllLines(tmp, lines));

    private static bool Write(string path, Action<string> write)
    {
        var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            write(tmp);
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(tmp); } catch { }
            return false;
        }
    }
}
