/*
 * Lets the user drop files or folders onto the home view to start smart detection on a folder.
 * Drag-over offers a copy only when the data holds files. On drop, the first usable local path
 * becomes a folder and goes to the view model's RunSmartDetection.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Lorrino.Services;
using Lorrino.ViewModels;

namespace Lorrino.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
        => e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;

    private void OnDrop(object? sender, DragEventArgs e)
    {
        // Drops are ignored unless the DataContext is a MainViewModel.
        if (DataContext is not MainViewModel vm) return;
        var folder = FirstFolder(e);
        if (!string.IsNullOrEmpty(folder))
            vm.RunSmartDetection(folder);
    }

    private static string? FirstFolder(DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles();
        if (files is null) return null;
        foreach (var item in files)
        {
            var p = item.TryGetLocalPath();
            if (string.IsNullOrEmpty(p)) continue;
            if (Directory.Exists(p)) return p;
            // A dropped file stands for its parent directory, so the first item that exists on
            // disk wins.
            if (File.Exists(p)) return Path.GetDirectoryName(p)!;
        }
        return null;
    }
}
