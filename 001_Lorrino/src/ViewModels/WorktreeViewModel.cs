/*
 * Turns one WorktreeInfo into the display strings of a card, all computed once in the constructor.
 */
using Lorrino.Services.Work;

namespace Lorrino.ViewModels;

/// <summary>One card of the Worktrees screen.</summary>
public sealed class WorktreeViewModel
{
    public WorktreeViewModel(WorktreeInfo info)
    {
        Path = info.Path;
        // Trailing separators are trimmed first, since GetFileName of "/repo/wt/" returns an empty
        // string instead of "wt".
        Name = System.IO.Path.GetFileName(info.Path.TrimEnd('/', '\\'));
        Branch = info.IsDetached ? "(detached)" : info.IsBare ? "(bare)" : info.Branch ?? "";
        // An abbreviated hash: "abcdef1234" becomes "abcdef12", while a head of eight or fewer
        // characters is kept whole.
        Head = info.Head.Length > 8 ? info.Head[..8] : info.Head;
        LastCommit = info.IsDirty ? info.LastCommit + " · necommitnuté změny" : info.LastCommit;
    }

    public string Name { get; }
    public string Branch { get; }
    public string Head { get; }
    public string Path { get; }
    public string LastCommit { get; }
}
