using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Lorrino.Services.Platform;

/// <summary>
/// Simple cross-platform file picker (Windows, Linux, macOS) based on Avalonia's
/// <see cref="IStorageProvider"/>. Can be used from MainWindow as well as from dialogs.
/// </summary>
public static class FilePickerService
{
    /// <summary>
    /// Show a file picker and return the picked file path, or <c>null</c> when cancelled.
    /// </summary>
    public static async Task<string?> PickFileAsync(string? title = null, params string[] extensions)
    {
        // The storage provider has to be used on the UI thread, so calls from other threads
        // re-enter through the dispatcher.
        if (!Dispatcher.UIThread.CheckAccess())
            return await Dispatcher.UIThread.InvokeAsync(() => PickFileAsync(title, extensions));

        var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var top = owner != null ? TopLevel.GetTopLevel(owner) : null;
        // Returns null, the same as a cancel, when no classic desktop main window exists.
        if (top == null)
            return null;

        var types = new List<FilePickerFileType>
        {
            new("Všechny soubory") { Patterns = new[] { "*.*" } }
        };
        // Extensions are given without a dot; "txt" becomes the pattern *.txt. The all-files
        // filter always comes first.
        if (extensions.Length > 0)
            types.Add(new FilePickerFileType("Vybrané typy")
            {
                Patterns = extensions.Select(e => "*." + e).ToArray()
            });

        var options = new FilePickerOpenOptions
        {
            Title = title ?? "Vyberte soubor",
            AllowMultiple = false,
            FileTypeFilter = types
        };

        var result = await top.StorageProvider.OpenFilePickerAsync(options);
        // Only the first picked file is returned, as a local file system path.
        return result.Count == 0 ? null : result[0].Path.LocalPath;
    }
}
