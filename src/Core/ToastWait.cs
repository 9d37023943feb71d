/*
 * Keeps, per toast id, the popups to reopen when that toast is clicked. Add queues one, Attach
 * sets a single late one, and Take hands them out one per click until the entry is removed. Stale
 * entries are pruned only during Add.
 */
namespace Notifications.Core;

/// <summary>
/// A toast names a popup, and the popup opens again on request. The popups waiting
/// behind each toast are kept here under the toast's id until the toast is clicked.
/// </summary>
public sealed class ToastWait
{
    /// <summary>Entries whose toast was last raised longer ago than this are forgotten.</summary>
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(60);

    private sealed class Waiting
    {
        /// <summary>Several popups can share one toast.</summary>
        public Queue<Reopen> Popups { get; } = new();

        public DateTime LastRaisedUtc { get; set; }

        /// <summary>
        /// Only one late popup is kept; a second Attach replaces the first.
        /// </summary>
        public Reopen? Late { get; set; }
    }

    private readonly Dictionary<long, Waiting> _toasts = new();

    public void Add(long toastId, Reopen reopen, DateTime nowUtc)
    {
        // Pruning happens here only, so Attach and Take can still find an expired entry until the
        // next Add.
        Forget(nowUtc);
        if (!_toasts.TryGetValue(toastId, out var waiting)) _toasts[toastId] = waiting = new();
        waiting.Popups.Enqueue(reopen);
        waiting.LastRaisedUtc = nowUtc;
    }

    /// <summary>
    /// A popup that arrives after its toast was raised. It is opened once no queued
    /// popup is left for the toast. Returns false when the toast is not known.
    /// </summary>
    public bool Attach(long toastId, Reopen reopen)
    {
        if (!_toasts.TryGetValue(toastId, out var waiting)) return false;
        waiting.Late = reopen;
        return true;
    }

    /// <summary>Our popup to open for this toast, or null when none waits.</summary>
    public Reopen? Take(long toastId)
    {
        if (!_toasts.TryGetValue(toastId, out var waiting)) return null;
        var reopen = waiting.Popups.Count > 0 ? waiting.Popups.Dequeue() : null;
        // While queued popups remain, or a late popup waits behind the one taken now, the entry
        // stays. With two queued popups and no late one, the first click returns one and keeps the
        // entry, and the second returns the other and removes it.
        if (waiting.Popups.Count > 0 || (reopen is not null && waiting.Late is not null)) return reopen;

        _toasts.Remove(toastId);
        // The late popup is returned only when this call took nothing from the queue.
        return reopen ?? waiting.Late;
    }

    private void Forget(DateTime nowUtc)
    {
        // Keys are copied to a list first because removing from the dictionary while enumerating
        // it would throw.
        foreach (long toast in _toasts
                     .Where(toast => nowUtc - toast.Value.LastRaisedUtc > Limit)
                     .Select(toast => toast.Key)
                     .ToList())
            _toasts.Remove(toast);
    }
}
