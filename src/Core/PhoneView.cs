/*
 * Renders the kept history as the page's JSON: a root object with counters and, optionally, all
 * chrome words in the save's reading, followed by a rows array. Each row is put in a category,
 * given a glyph, and given a body, icon, item list and stats. These come from the entry's reopen
 * record when there is one and from the note itself otherwise. WriteHeader and WriteRow are
 * internal so PhoneList can reuse them for sends that skip unchanged rows; Json here always writes
 * everything. NoWords answers every game lookup with null, so texts fall back to built-in words
 * and items show as "#id".
 */
using System.Text;
using System.Text.Json;

namespace Notifications.Core;

/// <summary>The notification page's data: its chrome words and one row per kept notification.</summary>
public static class PhoneView
{
    /// <summary>A popup notice that reopens its saved window.</summary>
    public const string Popup = "popup";

    /// <summary>A reminder: the game's own speech, or a mod notice.</summary>
    public const string Message = "msg";

    /// <summary>A notice from another mod.</summary>
    public const string Mod = "mod";

    /// <summary>The page's chrome words: key, English, Chinese.</summary>
    private static readonly (string Key, string English, string Chinese)[] Words =
    [
        ("title", "Notifications", "通知"),
        ("new", "new", "条新"),
        ("all", "All", "全部"),
        ("unread", "New", "未读"),
        ("popup", "Popups", "弹窗"),
        ("msg", "Messages", "提示"),
        ("mod", "Mods", "模组"),
        ("today", "TODAY", "今天"),
        ("open", "Open popup", "打开弹窗"),
        ("openPlain", "Open", "打开"),
        ("markRead", "Mark all read", "全部已读"),
        ("clear", "Clear list", "清空列表"),
        ("clearAsk", "Clear the list?", "清空列表？"),
        ("yes", "Clear", "清空"),
        ("no", "Keep", "保留"),
        ("kept", "Kept with this save: {0} of {1}", "随存档保存：{0} / {1}"),
        ("more", "+{0} more", "另有 {0} 种"),
        ("hintPopup", "Opens the popup as the game showed it", "按游戏原样打开弹窗"),
        ("hintNone", "No popup for this notice", "此通知没有弹窗"),
        ("emptyTitle", "No notices yet", "暂无通知"),
        ("emptyHint", "Popups, game messages and mod notices from this save will show here.", "本存档的弹窗、游戏提示和模组通知都会显示在这里。"),
        ("emptyFilter", "Nothing in this filter", "此分类暂无通知"),
        ("seeAll", "See all", "查看全部"),
        ("recent", "NOTIFICATIONS", "通知"),
        ("game", "Game", "游戏"),
    ];

    /// <summary>Whether a notice came from the game: its own banners and the "Game" source.</summary>
    private static bool IsGame(HistoryEntry entry) => entry.Content.Source == NoteTexts.Source(false) || entry.Content.Source == NoteTexts.Source(true);

    /// <summary>A notification page's data as compact JSON.</summary>
    /// <param name="history">The kept history.</param>
    /// <param name="isChinese">True when the save reads Chinese.</param>
    public static string Json(History? history, bool isChinese) => Json(history, new NoWords(isChinese), null);

    /// <summary>A notification page's data as compact JSON, with the in-game day when known.</summary>
    /// <param name="today">The in-game day, shown on the calendar head.</param>
    public static string Json(History? history, IViewWords words, int? today)
    {
        using var stream = new MemoryStream();
        // Disposing the writer at the end of this block flushes it, which is why the stream is
        // read only after the block.
        using (var json = new Utf8JsonWriter(stream))
        {
            // WriteHeader leaves the root object open; the rows array goes inside it, and the
            // object is closed after the array.
            WriteHeader(json, history, words, today, withText: true);
            json.WriteStartArray("rows");
            if (history is not null)
            {
                // Entries go out in the history's order, each with its current unread flag.
                foreach (var entry in history.Entries) WriteRow(json, entry, history.IsUnread(entry), words);
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>The chrome words and counters, or the counters alone.</summary>
    internal static void WriteHeader(Utf8JsonWriter json, History? history, IViewWords words, int? today, bool withText)
    {
        // Opens the root object and deliberately leaves it open for the caller's "rows" array.
        json.WriteStartObject();
        json.WriteString("label", words.IsChinese ? "通知" : "Notifications");
        // With no history, unread, mark and kept are all zero.
        json.WriteNumber("unread", history?.UnreadCount ?? 0);
        json.WriteNumber("mark", history?.LatestMark ?? 0);
        json.WriteNumber("kept", history?.Entries.Count ?? 0);
        // The cap is History.Cap in every header, whatever the history holds.
        json.WriteNumber("cap", History.Cap);
        // The key is left out, not written as null, when the day is unknown.
        if (today.HasValue) json.WriteNumber("today", today.GetValueOrDefault());
        // Without text, the "text" object is omitted entirely. PhoneList does this when the page
        // already holds words in the same reading.
        if (!withText) return;
        json.WriteStartObject("text");
        // Every chrome word is written in the current reading; "kept" and "more" keep their {0}
        // and {1} placeholders for the page to fill.
        foreach (var (key, english, chinese) in Words) json.WriteString(key, words.IsChinese ? chinese : english);
        json.WriteEndObject();
    }

    /// <summary>The bell's category for one notice, by how the view files it.</summary>
    public static string Category(HistoryEntry entry) => entry.Reopen is not null ? Popup : IsGame(entry) ? Message : Mod;

    /// <summary>The glyph a notice's row shows.</summary>
    public static string Glyph(HistoryEntry entry)
    {
        // The reopen type decides first. Items with kind Info get the drone glyph, since Drone
        // builds Info notes while Items builds Success ones. Without a reopen record, a non-game
        // source gets "plug", and game notices go by kind: Success gives "unlock", Warning or
        // Error gives "warn", and anything else gives "msg".
        return entry.Reopen switch
        {
            Reopen.Wish => "star",
            Reopen.Items => entry.Content.Kind == NoteKind.Info ? "drone" : "box",
            Reopen.Wave => "shield",
            Reopen.Skill => "up",
            _ when !IsGame(entry) => "plug",
            _ => entry.Content.Kind switch
            {
                NoteKind.Success => "unlock",
                NoteKind.Warning or NoteKind.Error => "warn",
                _ => Message,
            },
        };
    }

    /// <summary>One notice's row object.</summary>
    internal static void WriteRow(Utf8JsonWriter json, HistoryEntry entry, bool isUnread, IViewWords words)
    {
        json.WriteStartObject();
        json.WriteNumber("seq", entry.Seq);
        json.WriteString("source", entry.Content.Source);
        // Uses the same source test as Category, so "game" is false exactly for mod notices and
        // for popups from other sources.
        json.WriteBoolean("game", IsGame(entry));
        json.WriteString("title", entry.Content.Title);
        // Always written as a string; a null body becomes "".
        json.WriteString("body", Body(entry, words) ?? "");
        json.WriteNumber("count", entry.Count);
        // Day and hour appear only for stamped entries.
        if (entry.Stamp is { } stamp)
        {
            json.WriteNumber("day", stamp.Day);
            json.WriteNumber("hour", stamp.Hour);
        }
        json.WriteString("kind", HistoryJson.KindName(entry.Content.Kind));
        json.WriteString("cat", Category(entry));
        json.WriteString("glyph", Glyph(entry));
        var icon = Icon(entry, words);
        // The icon key is omitted when neither the game nor the entry has one.
        if (icon is not null) json.WriteString("icon", icon);
        json.WriteStartArray("items");
        // The items array is always present but is filled only for item reopens. It lists every
        // stack, not just the six ItemLines names.
        if (entry.Reopen is Reopen.Items items)
        {
            foreach (var stack in items.Stacks)
            {
                json.WriteStartObject();
                json.WriteString("name", NoteTexts.ItemName(words, stack.ConfigId));
                json.WriteNumber("count", stack.Count);
                var itemIcon = words.ItemIcon(stack.ConfigId);
                if (itemIcon is not null) json.WriteString("icon", itemIcon);
                json.WriteEndObject();
            }
        }
        json.WriteEndArray();
        json.WriteStartArray("stats");
        // Only wish and wave reopens carry stats; every other row gets an empty array.
        var stats = entry.Reopen switch { Reopen.Wish wish => NoteTexts.WishStats(words, wish), Reopen.Wave wave => NoteTexts.WaveStats(words, wave), _ => Array.Empty<NoteStat>() };
        foreach (var stat in stats)
        {
            json.WriteStartObject();
            json.WriteString("label", stat.Label);
            json.WriteString("value", stat.Value);
            json.WriteBoolean("up", stat.IsUp);
            json.WriteEndObject();
        }
        json.WriteEndArray();
        // "popup" is true exactly when the category is popup, since both test for a reopen record.
        json.WriteBoolean("popup", entry.Reopen is not null);
        json.WriteBoolean("click", entry.IsClickable);
        json.WriteBoolean("unread", isUnread);
        json.WriteEndObject();
    }

    /// <summary>The row's body: the popup's own text where there is one, else the notice's body.</summary>
    private static string? Body(HistoryEntry entry, IViewWords words) => entry.Reopen switch
    {
        Reopen.Wish wish => Joined(words, NoteTexts.WishLine(words, wish), words.BuffName(wish.BuffId)),
        Reopen.Items items => NoteTexts.Plain(items.Desc),
        Reopen.Wave wave => NoteTexts.WaveSupplies(words, wave),
        _ => entry.Content.Body,
    };

    /// <summary>An icon the page can draw: the game's item picture, else the mod's own.</summary>
    private static string? Icon(HistoryEntry entry, IViewWords words) => entry.Reopen switch
    {
        Reopen.Wish wish when wish.ItemConfigId > 0 => words.ItemIcon(wish.ItemConfigId) ?? entry.Icon,
        Reopen.Items { Stacks.Count: > 0 } items => words.ItemIcon(items.Stacks[0].ConfigId) ?? entry.Icon,
        _ => entry.Icon,
    };

    /// <summary>Parts joined by commas, blanks skipped.</summary>
    private static string? Joined(IGameWords words, params string?[] parts)
    {
        // Same rule as NoteTexts.Join but takes nullable parts. A wish whose buff name is null
        // gets its goal line alone.
        var kept = parts.Select(NoteTexts.Plain).Where(part => !string.IsNullOrEmpty(part)).ToList();
        return kept.Count == 0 ? null : string.Join(words.IsChinese ? "，" : ", ", kept);
    }

    /// <summary>Chrome words with no game data behind them: every empty answer from the game.</summary>
    private sealed class NoWords(bool isChinese) : IViewWords
    {
        public bool IsChinese { get; } = isChinese;
        /// <summary>
        /// Null constants make every Word call use its built-in text for the reading.
        /// </summary>
        public string? Constant(string id) => null;
        /// <summary>
        /// Null names make every item appear as "#" plus its id.
        /// </summary>
        public string? ItemName(int configId) => null;
        /// <summary>
        /// With no item icons, rows fall back to the entry's own icon.
        /// </summary>
        public string? ItemIcon(int configId) => null;
        public string? BuffName(int buffId) => null;
    }
}
