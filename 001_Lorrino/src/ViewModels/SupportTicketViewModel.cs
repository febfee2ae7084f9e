using System.Linq;
using Lorrino.Services;

namespace Lorrino.ViewModels;

/// <summary>Jeden ticket v seznamu podpory — read-only prezentace (+#13a.4).
/// Co Haiku podal + výsledek a kdy.</summary>
public sealed class SupportTicketViewModel
{
    private readonly SupportService.Ticket _ticket;

    public SupportTicketViewModel(SupportService.Ticket ticket)
    {
        _ticket = ticket;
    }

    public string Number => $"#{_ticket.Id}";

    /// <summary>
    /// When no kind matches Key, FirstOrDefault yields a default entry whose Label is null, so the
    /// raw Kind string is shown instead.
    /// </summary>
    public string KindLabel =>
        SupportService.Kinds.FirstOrDefault(k => k.Code == _ticket.Kind).Label ?? _ticket.Kind;

    public bool IsResolved => string.Equals(_ticket.Status, "resolved", System.StringComparison.OrdinalIgnoreCase);
    public string StatusText => IsResolved ? "vyřešeno" : "čeká na vyřízení";

    /// <summary>
    /// Line breaks become spaces so a multi-line reason stays on one row in the list.
    /// </summary>
    public string Description =>
        !string.IsNullOrWhiteSpace(_ticket.Reason)
            ? _ticket.Reason.Replace('\n', ' ').Replace('\r', ' ').Trim()
            : "(bez popisu)";

    /// <summary>Výsledek vyřízení (Action). Prázdný, dokud není vyřešeno —
    /// sekce výsledku se pak ve view skryje.</summary>
    public string Resolution => _ticket.Action ?? "";
    /// <summary>
    /// Whitespace-only Action counts as no resolution, although Resolution still returns it as is.
    /// </summary>
    public bool HasResolution => !string.IsNullOrWhiteSpace(_ticket.Action);

    /// <summary>Datum + případně datum vyřešení, lokální čas, zkráceně.</summary>
    public string TimeText =>
        _ticket.ResolvedAt is { } done
            ? $"{_ticket.CreatedAt.ToLocalTime():d.M. HH:mm} · vyřešeno {done.ToLocalTime():d.M. HH:mm}"
            : $"{_ticket.CreatedAt.ToLocalTime():d.M. HH:mm}";
}
