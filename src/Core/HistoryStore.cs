/*
 * What the ledger asks of the place the history files live: the record as a file holds it, the
 * text read back, and the store's calls.
 */
namespace Notifications.Core;

/// <summary>One save's record as its file holds it, newest first.</summary>
public sealed record HistorySnapshot(long Next, long SeenMark, IReadOnlyList<HistoryEntry> Entries);

/// <summary>A file's text, or why there is none.</summary>
public abstract record StoredText
{
    private StoredText()
    {
    }

    public sealed record Found(string Text) : StoredText;

    public sealed record Missing : StoredText;

    public sealed record Unreadable(string Reason) : StoredText;
}

/// <summary>One history file per save. Write, TakeFailure and SetAside answer null or what failed.</summary>
public interface IHistoryStore
{
    StoredText Read(string fileName);

    string Write(string fileName, HistorySnapshot snapshot);

    string TakeFailure();

    string SetAside(string fileName);
}
