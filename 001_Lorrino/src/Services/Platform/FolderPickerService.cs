using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Lorrino.Services.Platform
{
    /// <summary>
    /// Simple cross-platform folder picker (Windows/Linux/macOS) based on Avalonia's IStorageProvider.
    /// </summary>
    public static class FolderPickerService
    {
        /// <summary>
        /// Show a folder picker and return the picked folder path or null when cancelled.
        /// </summary>
        public static async Task<string?> PickFolderAsync(string? title = null)
        {
            // Picker calls must run on the UI thread, so other threads hop over through the
            // dispatcher.
            if (!Dispatcher.UIThread.CheckAccess())
                return await Dispatcher.UIThread.InvokeAsync(() => PickFolderAsync(title));

            var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            var top = owner != null ? TopLevel.GetTopLevel(owner) : null;
            // Without a desktop main window there is nothing to own the dialog, so it acts as a
            // cancel.
            if (top == null) return null;

            var options = new FolderPickerOpenOptions
            {
                Title = title ?? "Vyberte složku",
                AllowMultiple = false
            };

            var result = await top.StorageProvider.OpenFolderPickerAsync(options);
            // Returns the first chosen folder as a local path, or null when nothing was chosen.
            return result.Count == 0 ? null : result[0].Path.LocalPath;
        }
    }
}
