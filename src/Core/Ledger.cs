/*
 * Keeps the history in use: the loaded save's, read from its own file each time the save comes
 * into play, or, while no save is in play, one of its own that the next save absorbs. Follow
 * switches between them every frame, writing a save out as it is left. Every change of the record
 * in use moves Revision on, so the phone sends it again. Flush writes a changed save's snapshot
 * through the store at most every FlushSeconds unless forced, and logs what the store reports.
 */
namespace Notifications.Core;

/// <summary>The history per save, read back and written out through the store.</summary>
public sealed class Ledger(IHistoryStore store, Action<string> log)
{
    /// <summary>How long a changed record waits before it is written again.</summary>
    public const double FlushSeconds = 3;

    private History _loose = new();
    private string? _saveKey;
    private History? _save;
    private double _nextFlushAt;

    /// <summary>The loaded save's history, null while no save is in play.</summary>
    public History? Current => _save;

    /// <summary>Moves on with every change of the record in use, and when it is replaced.</summary>
    public long Revision { get; private set; }

    private History InUse => _save ?? _loose;

    public void Follow(bool isInGame, string? saveKey, double now)
    {
        var key = isInGame ? saveKey : null;
        if (key == _saveKey) return;
        Flush(now, force: true);
        _saveKey = key;
        _save = key is null ? null : Load(FileOf(key));
        if (_save is not null && _loose.Entries.Count > 0)
        {
            _save.Absorb(_loose);
            _loose = new History();
        }
        Revision++;
    }

    public void Flush(double now, bool force = false)
    {
        if (store.TakeFailure() is { } failed) log("could not write the history: " + failed);
        if (_save is not { IsDirty: true } save || _saveKey is null || (!force && now < _nextFlushAt)) return;
        save.IsDirty = false;
        _nextFlushAt = now + FlushSeconds;
        if (store.Write(FileOf(_saveKey), save.Snapshot()) is { } refused) log("could not write the history: " + refused);
    }

    public HistoryEntry Record(ToastNote note, GameStamp? stamp, Reopen? reopen) => Changed(InUse.Record(note, stamp, reopen));

    public HistoryEntry RecordLocal(Note content, DateTime nowUtc, GameStamp? stamp, Reopen? reopen) => Changed(InUse.RecordLocal(content, nowUtc, stamp, reopen));

    public bool MarkSeen(long mark) => Changed(InUse.MarkSeen(mark));

    public bool MarkRead(long seq) => Changed(InUse.MarkRead(seq));

    public int Clear(long mark) => Changed(InUse.Clear(mark));

    public bool Attach(long toastId, Reopen reopen) => Changed(InUse.Attach(toastId, reopen));

    public bool ForgetToast(long seq) => Changed(InUse.ForgetToast(seq));

    private T Changed<T>(T result)
    {
        Revision++;
        return result;
    }

    private History Load(string fileName)
    {
        switch (store.Read(fileName))
        {
            case StoredText.Found found:
                try
                {
                    var snapshot = HistoryJson.Read(found.Text);
                    return new History(snapshot.Entries, snapshot.Next, snapshot.SeenMark);
                }
                catch (Exception ex)
                {
                    return SetAside(fileName, ex.Message);
                }
            case StoredText.Unreadable unreadable:
                return SetAside(fileName, unreadable.Reason);
            default:
                return new History();
        }
    }

    private History SetAside(string fileName, string reason)
    {
        log("the history " + fileName + " could not be read (" + reason + "); it is set aside and the save starts an empty one");
        if (store.SetAside(fileName) is { } failed) log("could not set " + fileName + " aside: " + failed);
        return new History();
    }

    private static string FileOf(string saveKey) => saveKey + ".json";
}
