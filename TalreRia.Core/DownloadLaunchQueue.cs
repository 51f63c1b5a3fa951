/*
 * Keeps download tickets in arrival order and remembers every ticket not yet completed. TryEnqueue
 * therefore refuses a ticket that is still pending or active until Complete forgets it, and one
 * lock guards all state.
 */
namespace TalreRia.Core;

public sealed class DownloadLaunchQueue : IDownloadTicketSink
{
    private readonly object _gate = new();
    private readonly System.Collections.Generic.Queue<string> _pending = new();
    private readonly System.Collections.Generic.HashSet<string> _known = new(System.StringComparer.Ordinal);

    public bool TryEnqueue(string ticket)
    {
        if (string.IsNullOrWhiteSpace(ticket)) return false;
        lock (_gate) { if (!_known.Add(ticket)) return false; _pending.Enqueue(ticket); return true; }
    }

    public bool TryDequeue(out string ticket)
    {
        lock (_gate) return _pending.TryDequeue(out ticket!);
    }

    public void MarkActive(string ticket)
    {
        if (string.IsNullOrWhiteSpace(ticket)) return;
        // Registers a ticket started outside the queue so later duplicates of it are also refused.
        lock (_gate) _known.Add(ticket);
    }

    public void Complete(string ticket)
    {
        if (string.IsNullOrWhiteSpace(ticket)) return;
        lock (_gate) _known.Remove(ticket);
    }

    public int PendingCount { get { lock (_gate) return _pending.Count; } }
}
