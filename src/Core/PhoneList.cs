/*
 * Keeps each row's rendered bytes keyed by seq between sends, so a row the page already holds goes
 * out as its seq number alone. Each Json call bumps the send counter and writes the header, adding
 * words only when the page lacks them in this reading. It then writes every entry: an entry is
 * re-rendered when it is a different object, its unread flag changed, or the reading changed. A
 * row not yet on the page goes whole, otherwise as its seq, and rows the send didn't touch are
 * evicted afterwards. Forget makes the next send complete again.
 */
using System.Text;
using System.Text.Json;

namespace Notifications.Core;

/// <summary>The notification page's data, reusing each unchanged row's bytes between sends.</summary>
/// <remarks>A row the page already holds goes out as its seq alone.</remarks>
public sealed class PhoneList
{
    /// <summary>
    /// Both writers live for the object's lifetime and are Reset onto their cleared buffers before
    /// each use.
    /// </summary>
    private readonly Utf8JsonWriter _json;
    private readonly Utf8JsonWriter _rowJson;

    /// <summary>The reading the kept rows were rendered under.</summary>
    private bool? _rowsAreChinese;

    /// <summary>The reading the page's words were last sent under, or null when the page has none.</summary>
    private bool? _pageWordsAreChinese;

    /// <summary>Counts sends, so rows no longer in the history can be dropped.</summary>
    private int _send;

    /// <summary>
    /// Rendered rows by seq, including whether the page holds each one.
    /// </summary>
    private readonly Dictionary<long, Row> _rows = new();
    private readonly List<long> _gone = new();
    private readonly MemoryStream _buffer = new();
    private readonly MemoryStream _rowBuffer = new();

    public PhoneList()
    {
        _json = new Utf8JsonWriter(_buffer);
        _rowJson = new Utf8JsonWriter(_rowBuffer);
    }

    /// <summary>The page's data as compact JSON; words only when the page lacks them in this reading.</summary>
    public string Json(History? history, IViewWords words, int? today)
    {
        // Row text depends on the reading, so a change of reading discards every rendering. Every
        // row then goes out whole.
        if (_rowsAreChinese != words.IsChinese)
        {
            _rows.Clear();
            _rowsAreChinese = words.IsChinese;
        }
        _send++;
        // The buffer is emptied and the writer Reset so that no state from the previous send
        // carries over.
        _buffer.SetLength(0);
        _json.Reset(_buffer);
        // Words go out when the page never got any, was forgotten, or last got the other reading.
        PhoneView.WriteHeader(_json, history, words, today, withText: _pageWordsAreChinese != words.IsChinese);
        _pageWordsAreChinese = words.IsChinese;
        _json.WriteStartArray("rows");
        if (history is not null)
        {
            foreach (var entry in history.Entries) WriteRow(entry, history.IsUnread(entry), words);
        }
        _json.WriteEndArray();
        _json.WriteEndObject();
        // Flush before reading the buffer; GetBuffer avoids a copy, and the length bounds the part
        // that is valid.
        _json.Flush();
        Evict();
        return Encoding.UTF8.GetString(_buffer.GetBuffer(), 0, (int)_buffer.Length);
    }

    /// <summary>Treats the page as empty, so the next send carries every row and the words again.</summary>
    public void Forget()
    {
        // Renderings are kept and only marked as off the page, so their bytes are reused but sent
        // whole.
        foreach (var row in _rows.Values) row.IsOnPage = false;
        _pageWordsAreChinese = null;
    }

    /// <summary>One row: its seq when the page holds it unchanged, else its whole object.</summary>
    private void WriteRow(HistoryEntry entry, bool isUnread, IViewWords words)
    {
        // Compares by reference, not by value. A new seq, a replaced entry object, or a flipped
        // unread flag each trigger a fresh rendering; marking a row read, for example, sends it
        // whole once more.
        if (!_rows.TryGetValue(entry.Seq, out var row) || !ReferenceEquals(row.Entry, entry) || row.IsUnread != isUnread)
        {
            // Row is null only when the seq wasn't found.
            if (row is null)
            {
                row = new Row();
                _rows[entry.Seq] = row;
            }
            row.Entry = entry;
            row.IsUnread = isUnread;
            row.Json = Render(entry, isUnread, words);
            // A fresh rendering is not yet on the page in this form.
            row.IsOnPage = false;
        }
        // Stamping the row with this send keeps Evict from dropping it.
        row.Send = _send;
        if (row.IsOnPage)
        {
            _json.WriteNumberValue(entry.Seq);
            return;
        }
        // Validation is skipped because the bytes came from PhoneView.WriteRow as one complete
        // object.
        _json.WriteRawValue(row.Json, skipInputValidation: true);
        row.IsOnPage = true;
    }

    /// <summary>One row's object as bytes.</summary>
    private byte[] Render(HistoryEntry entry, bool isUnread, IViewWords words)
    {
        // A separate writer and buffer keep each row's bytes standalone; ToArray copies them out
        // because the buffer is reused for the next row.
        _rowBuffer.SetLength(0);
        _rowJson.Reset(_rowBuffer);
        PhoneView.WriteRow(_rowJson, entry, isUnread, words);
        _rowJson.Flush();
        return _rowBuffer.ToArray();
    }

    /// <summary>Drops the rows this send didn't carry.</summary>
    private void Evict()
    {
        // Rows whose stamp isn't this send belong to entries no longer in the history. A null
        // history drops every row.
        _gone.Clear();
        foreach (var (seq, row) in _rows)
        {
            if (row.Send != _send) _gone.Add(seq);
        }
        foreach (var seq in _gone) _rows.Remove(seq);
    }

    /// <summary>One entry's rendering and whether the page already holds it.</summary>
    private sealed class Row
    {
        public HistoryEntry? Entry;
        public bool IsUnread;
        public bool IsOnPage;
        public int Send;
        public byte[] Json = Array.Empty<byte>();
    }
}
