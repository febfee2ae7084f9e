using System;
using System.Windows.Input;

namespace Lorrino.ViewModels;

/// <summary>
/// Simple label + description + command row for the GSD actions list.
/// </summary>
public sealed class GsdActionRow
{
    /// <summary>
    /// The command has no can-execute check, so Run is always enabled.
    /// </summary>
    public GsdActionRow(string label, string description, Action action)
    {
        Label = label;
        Description = description;
        Run = new RelayCommand(action);
    }

    public string Label { get; }
    public string Description { get; }
    public ICommand Run { get; }
}
