/*
 * Keeps the phone's notification record newest first, at most Cap entries. Each Add hands out Next
 * as both Seq and Mark. Raise gives an existing entry a fresh Mark and moves it to the front, so
 * list order always follows Mark. An entry is unread when its Mark passes both the global SeenMark
 * and its own ReadMark; MarkSeen moves the first and MarkRead the second. Every change sets
 * IsDirty, and Snapshot and the three-argument constructor carry the record out to and back from
 * its file.
 */
namespace Notifications.Core;

/// <summary>
/// The phone's record of one shown notification.
///
/// `Seq` is the entry's own identity. `Mark` is the position in the record (see History); it
/// starts equal to `Seq` and moves on with every raise. `ReadMark` is the mark at the moment this
/// entry was opened from the phone; 0 is simply unread.
/// </summary>
/// <param name="Count">How many raises of the same message this entry stands for.</param>
/// <param name="FirstUtc">When the first raise of a run happened.</param>
/// <param name="LastUtc">When the last raise happened.</param>
/// <param name="Stamp">The game's stamp of the latest raise, absent when it could not be read.</param>
/// <param name="Reopen">The popup this notification came from, absent for plain toasts.</param>
public sealed record HistoryEntry(
    long Seq,
    long Mark,
    Note Content,
    int Count,
    DateTime FirstUtc,
    DateTime LastUtc,
    GameStamp? Stamp,
    Reopen? Reopen)
{
    /// <summary>The toast's id; 0 for a local entry or once the toast is forgotten.</summary>
    public long ToastId { get; init; }

    /// <summary>Whether the toast could be clicked.</summary>
    public bool HasToastAction { get; init; }

    /// <summary>The icon shown for this notification.</summary>
    public string Icon { get; init; }

    /// <summary>The mark the entry had when it was opened from the phone.</summary>
    public long ReadMark { get; init; }

    /// <summary>Whether the record may tell the player they can click it: there is a popup behind it, or the toast still has its action.</summary>
    public bool IsClickable => Reopen != null || (ToastId != 0 && HasToastAction);
}

/// <summary>
/// The ledger of recent shown notifications, newest first, up to Cap entries.
/// </summary>
public sealed class History
{
    /// <summary>
    /// A repeat of the newest local entry's message within this window merges into it rather than
    /// adding a new entry.
    /// </summary>
    public static readonly TimeSpan LocalMergeWindow = TimeSpan.FromSeconds(10);

    /// <summary>The most entries kept; older ones drop off the bottom.</summary>
    public const int Cap = 500;

    /// <summary>
    /// Index 0 is always the newest entry, and every method relies on that order.
    /// </summary>
    readonly List<HistoryEntry> _entries = [];

    /// <summary>
    /// A fresh record starts numbering at 1 with nothing seen.
    /// </summary>
    public History()
    {
    }

    /// <summary>
    /// Rebuilds the record from one file, newest first. The next number is at least one past the
    /// highest position found, so a number is never handed out twice even if the file's own
    /// counter is damaged.
    /// </summary>
    public History(IEnumerable<HistoryEntry> newestFirst, long next, long seenMark)
    {
        // An oversized file is cut to the newest Cap entries.
        _entries.AddRange(newestFirst.Take(Cap));
        // Seq is included along with Mark because a raised entry keeps an older Seq. With marks 40
        // and 37, ceiling is 40 and Next becomes at least 41, even if the file says 5.
        var ceiling = _entries.Count == 0 ? 0 : _entries.Max(entry => Math.Max(entry.Seq, entry.Mark));
        Next = Math.Max(next, ceiling + 1);
        // The seen mark is kept within 0 to ceiling: 90 with a ceiling of 40 becomes 40, and -3
        // becomes 0. An empty record gives 0.
        SeenMark = Math.Min(Math.Max(0, seenMark), ceiling);
    }

    public IReadOnlyList<HistoryEntry> Entries => _entries;
    public long Next { get; private set; } = 1;
    public long SeenMark { get; private set; }
    /// <summary>
    /// This is 0 on a fresh record, so MarkSeen there changes nothing.
    /// </summary>
    public long LatestMark => Next - 1;

    /// <summary>What the phone app shows as its count: the entries still unread.</summary>
    public int UnreadCount => _entries.Count(IsUnread);

    /// <summary>True for an entry whose mark is past both the seen mark and this entry's own read mark.</summary>
    public bool IsUnread(HistoryEntry entry) => entry.Mark > Math.Max(SeenMark, entry.ReadMark);

    /// <summary>Set whenever the record changes; the file only needs rewriting then.</summary>
    public bool IsDirty { get; set; }

    /// <summary>
    /// Records a toast as it is raised. A merge note raises the entry holding its toast id (see
    /// Raise); anything else makes a new entry with the toast's id, click action and icon.
    /// </summary>
    public HistoryEntry Record(ToastNote note, GameStamp? stamp, Reopen? reopen)
    {
        // The toast id is looked up anywhere in the list. If that entry was cleared or its id
        // forgotten, the merge note makes a new entry instead.
        var mergeAt = note.IsMerge ? _entries.FindIndex(entry => entry.ToastId == note.Id) : -1;
        if (mergeAt >= 0)
            return Raise(mergeAt, note.RaisedAtUtc, stamp, reopen);
        // Seq and Mark both take the current Next; Add then moves Next on.
        return Add(new HistoryEntry(Next, Next, note.Content, 1, note.RaisedAtUtc, note.RaisedAtUtc, stamp, reopen)
        {
            ToastId = note.Id,
            HasToastAction = note.HasClickAction,
            Icon = note.Icon,
        });
    }

    /// <summary>
    /// Records a local-only surfacing, one with no toast behind it. A repeat of the newest entry's
    /// message within LocalMergeWindow, when that entry has no toast, raises that entry; anything
    /// else makes a new one.
    /// </summary>
    public HistoryEntry RecordLocal(Note content, DateTime nowUtc, GameStamp? stamp, Reopen? reopen)
    {
        var newest = _entries.Count == 0 ? null : _entries[0];
        // Only the newest entry is tested, and only when it has no toast, so a repeat never folds
        // into a toast-backed entry. The window is measured from LastUtc: repeats 8 seconds apart
        // keep merging into one entry for as long as they keep coming.
        if (newest != null && newest.ToastId == 0 && newest.Content == content
            && nowUtc - newest.LastUtc <= LocalMergeWindow)
            return Raise(0, nowUtc, stamp, reopen);
        return Add(new HistoryEntry(Next, Next, content, 1, nowUtc, nowUtc, stamp, reopen));
    }

    /// <summary>
    /// Everything up to a mark has been seen. The mark is capped at the last one handed out and
    /// never moves back. Returns whether the record changed.
    /// </summary>
    public bool MarkSeen(long mark)
    {
        // Capped at the last mark handed out. With LatestMark 40, MarkSeen(100) stores 40, and a
        // later MarkSeen(30) returns false.
        var seen = Math.Min(mark, LatestMark);
        if (seen <= SeenMark) return false;
        SeenMark = seen;
        IsDirty = true;
        return true;
    }

    /// <summary>
    /// The entry has been opened from the phone. This entry only: anything raised since is still
    /// unread. Returns whether this actually changed the record.
    /// </summary>
    public bool MarkRead(long seq)
    {
        var i = _entries.FindIndex(entry => entry.Seq == seq);
        // An entry that is already read returns false, so IsDirty is not set and nothing needs
        // rewriting.
        if (i < 0 || !IsUnread(_entries[i])) return false;
        // ReadMark takes the current Mark. A later Raise gives a higher Mark, which makes the
        // entry unread again.
        _entries[i] = _entries[i] with { ReadMark = _entries[i].Mark };
        IsDirty = true;
        return true;
    }

    /// <summary>Removes the entries whose mark is at or below a mark. Returns how many went.</summary>
    public int Clear(long mark)
    {
        // Going by mark rather than clearing everything spares entries raised after the caller
        // took its mark. Clearing at 40 keeps an entry just raised to 41.
        var removed = _entries.RemoveAll(entry => entry.Mark <= mark);
        if (removed > 0) IsDirty = true;
        return removed;
    }

    /// <summary>The entry by number, null once it is gone.</summary>
    public HistoryEntry? Find(long seq) => _entries.Find(entry => entry.Seq == seq);

    /// <summary>
    /// Gives the entry holding a toast id the popup that the click opens, unless it already has one.
    /// Returns whether the record changed.
    /// </summary>
    public bool Attach(long toastId, Reopen reopen)
    {
        // Id 0 is what local entries carry, so it is never looked up.
        var i = toastId == 0 ? -1 : _entries.FindIndex(entry => entry.ToastId == toastId);
        // A popup already attached is kept; the first one wins.
        if (i < 0 || _entries[i].Reopen != null) return false;
        _entries[i] = _entries[i] with { Reopen = reopen };
        IsDirty = true;
        return true;
    }

    /// <summary>
    /// Drops an entry's toast id without touching its text. Returns whether there was a toast id
    /// to drop.
    /// </summary>
    public bool ForgetToast(long seq)
    {
        var i = _entries.FindIndex(entry => entry.Seq == seq);
        if (i < 0 || _entries[i].ToastId == 0) return false;
        // With the id gone, IsClickable falls back on Reopen, later merge notes for that id start
        // a new entry, and RecordLocal may now merge into this one.
        _entries[i] = _entries[i] with { ToastId = 0 };
        IsDirty = true;
        return true;
    }

    /// <summary>The record as the file holds it, newest first, with its counter and read position.</summary>
    public HistorySnapshot Snapshot() => new(Next, SeenMark, _entries.ToArray());

    /// <summary>
    /// Adds another record's entries, oldest first, each numbered anew as the newest. Anything over
    /// the cap drops from the bottom as Add always does.
    /// </summary>
    public void Absorb(History other)
    {
        // Walked oldest first, so the other record's newest ends up newest here. Old Seqs are
        // replaced, but ReadMark is carried over as it was.
        foreach (var entry in other._entries.AsEnumerable().Reverse())
            Add(entry with { Seq = Next, Mark = Next });
    }

    /// <summary>
    /// Another raise of the same message: the entry moves to the newest place with a new mark, one
    /// more count and the new time. A missing stamp or reopen keeps the previous one.
    /// </summary>
    HistoryEntry Raise(int at, DateTime nowUtc, GameStamp? stamp, Reopen? reopen)
    {
        var raised = _entries[at];
        // Seq stays the same, so the phone can still find the entry with Find and MarkRead after a
        // raise.
        var replacement = raised with
        {
            Mark = Next,
            Count = raised.Count + 1,
            LastUtc = nowUtc,
            Stamp = stamp ?? raised.Stamp,
            Reopen = reopen ?? raised.Reopen,
        };
        // Removed before Add, so the entry is not counted twice against the cap.
        _entries.RemoveAt(at);
        return Add(replacement);
    }

    HistoryEntry Add(HistoryEntry entry)
    {
        // Inserting at the front keeps the newest-first order. Trimming afterwards drops the
        // oldest entry, so the 501st entry pushes out the last one.
        _entries.Insert(0, entry);
        if (_entries.Count > Cap) _entries.RemoveRange(Cap, _entries.Count - Cap);
        // Moves on only after the entry has taken the old value, so no two entries ever share a
        // Seq or Mark.
        Next++;
        IsDirty = true;
        return entry;
    }
}
