/*
 * Wraps an EvidenceService.EvidenceItem as a read-only display row: the constructor copies its six
 * values once, and the computed properties derive icon, size text, kind label and timestamp text
 * from them on each read.
 */
using System;
using System.ComponentModel;
using Lorrino.Services;

namespace Lorrino.ViewModels;

public sealed class EvidenceItemViewModel : INotifyPropertyChanged
{
    public EvidenceItemViewModel(EvidenceService.EvidenceItem item)
    {
        Path = item.Path;
        FileName = item.FileName;
        Extension = item.Extension;
        SizeBytes = item.SizeBytes;
        Modified = item.Modified;
        Phase = item.Phase;
    }
    public string Path { get; }
    public string FileName { get; }
    public string Extension { get; }
    public long SizeBytes { get; }
    public DateTime Modified { get; }
    public string Phase { get; }

    public string Icon => EvidenceService.GetIconForExtension(Extension);
    public string SizeText => EvidenceService.FormatSize(SizeBytes);
    /// <summary>
    /// Leading dots are stripped and the match is case-sensitive, so ".png" gives "Screenshot" but
    /// ".PNG" falls through to "Soubor".
    /// </summary>
    public string Kind => Extension.TrimStart('.') switch
    {
        "png" or "jpg" or "jpeg" or "gif" or "webp" or "bmp" or "svg" => "Screenshot",
        "log" or "txt" or "json" or "out" or "har" => "Log",
        "md" => "Rozhodnutí",
        _ => "Soubor",
    };
    /// <summary>
    /// Uses a fixed year-month-day, 24-hour pattern without seconds.
    /// </summary>
    public string ModifiedText => Modified.ToString("yyyy-MM-dd HH:mm");

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
