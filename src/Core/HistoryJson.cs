/*
 * The history file's text: the counter, the seen mark and every entry with its popup, written
 * with Utf8JsonWriter and read back with JsonDocument. A toast id is not written, since it does
 * not outlive the game: entries read back carry ToastId 0.
 */
using System.Text;
using System.Text.Json;

namespace Notifications.Core;

/// <summary>
/// Writer and reader share each property name; reads use GetProperty, which throws
/// KeyNotFoundException on a missing name, so renaming one side alone breaks files the other side
/// wrote, and Ledger.Load then sets them aside.
/// </summary>
public static class HistoryJson
{
    /// <summary>A kind as the page and the file name it.</summary>
    public static string KindName(NoteKind kind) => kind.ToString().ToLowerInvariant();

    public static string Write(HistorySnapshot snapshot)
    {
        using var stream = new MemoryStream();
        // The writer sits in its own using so it is disposed, flushing its buffer into the stream,
        // before ToArray reads the bytes.
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            json.WriteStartObject();
            json.WriteNumber("next", snapshot.Next);
            json.WriteNumber("seen", snapshot.SeenMark);
            json.WriteStartArray("entries");
            // Entries keep the snapshot's order, so a file reads back in the same order.
            foreach (var entry in snapshot.Entries) WriteEntry(json, entry);
            json.WriteEndArray();
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>The snapshot a file holds; text that is not one throws.</summary>
    public static HistorySnapshot Read(string text)
    {
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        // ToList reads every entry while the document is alive; a lazy sequence enumerated after
        // the using disposes it would fail.
        var entries = root.GetProperty("entries").EnumerateArray().Select(ReadEntry).ToList();
        // Next and seen are read as 64-bit numbers, matching the long fields of HistorySnapshot.
        return new HistorySnapshot(root.GetProperty("next").GetInt64(), root.GetProperty("seen").GetInt64(), entries);
    }

    private static void WriteEntry(Utf8JsonWriter json, HistoryEntry entry)
    {
        json.WriteStartObject();
        json.WriteNumber("seq", entry.Seq);
        json.WriteNumber("mark", entry.Mark);
        json.WriteNumber("readMark", entry.ReadMark);
        json.WriteString("source", entry.Content.Source);
        json.WriteString("title", entry.Content.Title);
        json.WriteString("body", entry.Content.Body);
        json.WriteString("kind", KindName(entry.Content.Kind));
        json.WriteNumber("count", entry.Count);
        // WriteString with a DateTime writes ISO 8601 text, which GetDateTime in ReadEntry parses
        // back.
        json.WriteString("first", entry.FirstUtc);
        json.WriteString("last", entry.LastUtc);
        // Day and hour are written only with a stamp; the reader checks for day alone, then
        // requires hour.
        if (entry.Stamp is { } stamp)
        {
            json.WriteNumber("day", stamp.Day);
            json.WriteNumber("hour", stamp.Hour);
        }
        json.WriteBoolean("toastAction", entry.HasToastAction);
        // A null icon is written as JSON null, and GetString reads it back as null.
        json.WriteString("icon", entry.Icon);
        // The reopen object is left out when there is no popup, and its absence reads back as a
        // null Reopen.
        if (entry.Reopen is { } reopen)
        {
            json.WriteStartObject("reopen");
            WriteReopen(json, reopen);
            json.WriteEndObject();
        }
        json.WriteEndObject();
    }

    private static void WriteReopen(Utf8JsonWriter json, Reopen reopen)
    {
        switch (reopen)
        {
            // The type string written first in each case is what ReadReopen switches on to pick
            // the record.
            case Reopen.Wish wish:
                json.WriteString("type", "wish");
                json.WriteNumber("item", wish.ItemConfigId);
                json.WriteNumber("faith", wish.FaithValue);
                json.WriteNumber("survival", wish.SurvivalValue);
                json.WriteNumber("buff", wish.BuffId);
                json.WriteNumber("pool", wish.WishPoolId);
                break;
            case Reopen.Items items:
                json.WriteString("type", "items");
                json.WriteStartArray("stacks");
                foreach (var stack in items.Stacks)
                {
                    // Each stack is a two-number array, id then count, read back by position:
                    // [101, 2] gives ItemStack(101, 2).
                    json.WriteStartArray();
                    json.WriteNumberValue(stack.ConfigId);
                    json.WriteNumberValue(stack.Count);
                    json.WriteEndArray();
                }
                json.WriteEndArray();
                // Null kinds are written as an explicit null rather than left out, since
                // ReadReopen calls GetProperty on kinds and only then tests for Null.
                if (items.Kinds is null) json.WriteNull("kinds");
                else
                {
                    json.WriteStartArray("kinds");
                    foreach (var kind in items.Kinds) json.WriteNumberValue(kind);
                    json.WriteEndArray();
                }
                json.WriteNumber("bumper", items.BumperCount);
                json.WriteNumber("super", items.SuperCount);
                json.WriteString("presentation", items.Presentation);
                json.WriteString("desc", items.Desc);
                break;
            case Reopen.Wave wave:
                json.WriteString("type", "wave");
                json.WriteNumber("wave", wave.WaveIndex);
                json.WriteNumber("kills", wave.KillCount);
                json.WriteNumber("device", wave.DeviceDamage);
                json.WriteNumber("structure", wave.StructureDamage);
                json.WriteString("reward", wave.RewardText);
                break;
            case Reopen.Skill skill:
                json.WriteString("type", "skill");
                json.WriteStartObject("fields");
                // Skill fields become one object of string properties, read back by
                // EnumerateObject into a dictionary of the same names.
                foreach (var (name, value) in skill.Fields) json.WriteString(name, value);
                json.WriteEndObject();
                break;
        }
    }

    private static HistoryEntry ReadEntry(JsonElement row)
    {
        var content = new Note(row.GetProperty("source").GetString(), row.GetProperty("title").GetString(), row.GetProperty("body").GetString(),
            Enum.GetValues<NoteKind>().Single(kind => KindName(kind) == row.GetProperty("kind").GetString()));
        GameStamp? stamp = row.TryGetProperty("day", out var day) ? new GameStamp(day.GetInt32(), row.GetProperty("hour").GetInt32()) : null;
        var reopen = row.TryGetProperty("reopen", out var popup) ? ReadReopen(popup) : null;
        // ReadMark, HasToastAction and Icon are set by initializer, since the constructor call
        // here does not take them.
        return new HistoryEntry(row.GetProperty("seq").GetInt64(), row.GetProperty("mark").GetInt64(), content, row.GetProperty("count").GetInt32(),
            row.GetProperty("first").GetDateTime(), row.GetProperty("last").GetDateTime(), stamp, reopen)
        {
            ReadMark = row.GetProperty("readMark").GetInt64(),
            HasToastAction = row.GetProperty("toastAction").GetBoolean(),
            Icon = row.GetProperty("icon").GetString(),
        };
    }

    /// <summary>
    /// An unknown type throws JsonException, so a file holding one fails to read as a whole.
    /// </summary>
    private static Reopen ReadReopen(JsonElement popup) => popup.GetProperty("type").GetString() switch
    {
        "wish" => new Reopen.Wish(Int(popup, "item"), Int(popup, "faith"), Int(popup, "survival"), Int(popup, "buff"), Int(popup, "pool")),
        "items" => new Reopen.Items(
            popup.GetProperty("stacks").EnumerateArray().Select(stack => new ItemStack(stack[0].GetInt32(), stack[1].GetInt32())).ToList(),
            popup.GetProperty("kinds").ValueKind == JsonValueKind.Null ? null : popup.GetProperty("kinds").EnumerateArray().Select(kind => kind.GetInt32()).ToList(),
            Int(popup, "bumper"), Int(popup, "super"), popup.GetProperty("presentation").GetString(), popup.GetProperty("desc").GetString()),
        "wave" => new Reopen.Wave(Int(popup, "wave"), Int(popup, "kills"), Int(popup, "device"), Int(popup, "structure"), popup.GetProperty("reward").GetString()),
        "skill" => new Reopen.Skill(popup.GetProperty("fields").EnumerateObject().ToDictionary(field => field.Name, field => field.Value.GetString())),
        var other => throw new JsonException("a popup of unknown type " + other),
    };

    /// <summary>
    /// GetInt32 throws when the value is not a JSON number that fits in an int, such as 3000000000.
    /// </summary>
    private static int Int(JsonElement popup, string name) => popup.GetProperty(name).GetInt32();
}
