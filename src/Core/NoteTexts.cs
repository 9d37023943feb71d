/*
 * Turns game report records and unlock facts into Note values, each with a source, a title, a
 * comma-joined body and a kind. It also supplies the smaller pieces the page shows in place of a
 * body: the goal line, stats, supplies and item lines. Every visible word goes through Word, which
 * prefers the save's own constant for an id and falls back to built-in English or Chinese. Every
 * fragment goes through Plain, which strips tags and collapses whitespace, and Join drops blank
 * parts so a missing field never leaves an empty comma slot. Numbers use the invariant culture, so
 * digits don't depend on the machine's locale.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Notifications.Core;

/// <summary>One number beside a note's heading.</summary>
/// <param name="IsUp">True when up is a gain.</param>
public sealed record NoteStat(string Label, string Value, bool IsUp);

/// <summary>Notification texts selected from game records, save facts, and saved displays.</summary>
public static class NoteTexts
{
    /// <summary>The most item lines any notification lists.</summary>
    public const int MostItemsListed = 6;

    /// <summary>
    /// Matches one angle-bracket run with no bracket inside it. Plain removes these before
    /// collapsing whitespace, so "a &lt;b&gt;  b" becomes "a   b" and then "a b".
    /// </summary>
    private static readonly Regex Tag = new("<[^<>]*>", RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    /// <summary>Where every mod notice says it came from.</summary>
    public static string Source(bool isChinese) => isChinese ? "游戏" : "Game";

    /// <summary>The bulletin that repeats what the popup already showed.</summary>
    public static Note Wish(IGameWords words, Reopen.Wish wish, string buffName)
    {
        // The goal line always comes first: with a positive item id it names the longed-for item,
        // otherwise it is the generic text. The faith and survival lines appear only when
        // positive.
        var lines = new List<string>();
        if (wish.ItemConfigId > 0) lines.Add(Fill(Word(words, "WishText3", "Finally had the {0} you longed for", "终于吃到了盼望已久的【{0}】"), Name(words, wish.ItemConfigId)));
        else lines.Add(Word(words, "WishPool_FinishedText", "Finally did what you always wanted to do.", "终于做了一直想做的事。"));
        // Fill puts the number into the save's constant at {0}; a constant without {0} shows no
        // number.
        if (wish.FaithValue > 0) lines.Add(Fill(Word(words, "SR_UI_WishFinished_0", "Faith +{0}", "信念点+{0}"), Number(wish.FaithValue)));
        // The survival label has no placeholder, so the number is appended after " +".
        if (wish.SurvivalValue > 0) lines.Add(Word(words, "SR_Web_WishFinished_2", "Survival points", "生存点") + " +" + Number(wish.SurvivalValue));
        // buffName is added as given; if it is null or blank, Join drops it.
        lines.Add(buffName);
        return new Note(Source(words.IsChinese), Word(words, "SR_Web_WishFinished_0", "Wish fulfilled", "愿望达成"), Join(words, lines), NoteKind.Success);
    }

    /// <summary>What the harvest giving table said, with its own title.</summary>
    public static Note Items(IGameWords words, Reopen.Items items)
    {
        // Title precedence: presentation "newDish" beats a bumper count, and a positive bumper
        // count beats the plain received title. For example, "newDish" with BumperCount 3 still
        // shows the first-cooked title.
        var title = items.Presentation == "newDish" ? Word(words, "SR_RewardList_NewDishTitle", "First time cooked", "初次烹成")
            : items.BumperCount > 0 ? Fill(Word(words, "SR_RewardList_BumperTitle", "Bumper harvest x{0}", "丰收 x{0}"), Number(items.BumperCount))
            : Word(words, "UI_AddItemPop_0", "Items received", "获得物品");
        // Desc leads and the item lines follow. ItemLines already uses the same separator, so the
        // body reads as one list; an empty haul gives "", which Join drops.
        return new Note(Source(words.IsChinese), title, Join(words, [items.Desc, ItemLines(words, items.Stacks)]), NoteKind.Success);
    }

    /// <summary>What one finished defense wave reported.</summary>
    public static Note Wave(IGameWords words, Reopen.Wave wave)
    {
        // Kills and both wear counts always appear, even at zero.
        var lines = new List<string>
        {
            Word(words, "SR_Web_TowerWaveReport_2", "Kills", "击杀") + " " + Number(wave.KillCount),
            Word(words, "SR_Web_TowerWaveReport_3", "Device wear", "装置损耗") + " " + Number(wave.DeviceDamage),
            Word(words, "SR_Web_TowerWaveReport_4", "Door and window wear", "门窗损耗") + " " + Number(wave.StructureDamage),
        };
        // Supplies join only when the reward text still has content after tags and whitespace are
        // removed.
        var supplies = Plain(wave.RewardText);
        if (!string.IsNullOrEmpty(supplies)) lines.Add(Word(words, "SR_Web_TowerWaveReport_5", "Supplies", "补给") + " " + supplies);
        var title = Fill(Word(words, "SR_Web_TowerWaveReport_0", "Wave {0} repelled", "第{0}波已击退"), Number(wave.WaveIndex));
        return new Note(Source(words.IsChinese), title, Join(words, lines), NoteKind.Success);
    }

    /// <summary>What the skill level-up card reported.</summary>
    public static Note Skill(IGameWords words, Reopen.Skill skill)
    {
        // Skill cards carry loosely named fields. A missing one gives null, and the headline
        // filter drops it: title "Skill up", name "Cooking" and level "3" give "Skill up Cooking
        // Lv.3", while a missing level gives "Skill up Cooking".
        var name = Plain(Field(skill, "SystemName"));
        var level = Plain(Field(skill, "NewLevel"));
        var title = Word(words, "SR_Web_SkillLevelUpPopup_0", "Skill up", "熟练度提升");
        var headline = string.Join(" ", new[] { title, name, string.IsNullOrEmpty(level) ? null : "Lv." + level }.Where(part => !string.IsNullOrEmpty(part)));
        // A missing UnlockedAbility becomes "", so the split yields one blank line, Join drops it,
        // and the note has a null body.
        var lines = (Field(skill, "UnlockedAbility") ?? "").Split('\n').Select(Plain).ToList();
        return new Note(Source(words.IsChinese), headline, Join(words, lines), NoteKind.Success);
    }

    /// <summary>A drone delivery; the haul is already in inventory by then.</summary>
    public static Note Drone(IGameWords words, IReadOnlyList<ItemStack> cargo) =>
        new(Source(words.IsChinese), words.IsChinese ? "无人机送货到了" : "Drone delivery arrived", ItemLines(words, cargo), NoteKind.Info);

    /// <summary>The basket handed back with return gifts.</summary>
    public static Note BasketBack(bool isChinese) =>
        new(Source(isChinese), isChinese ? "篮子回来了" : "The basket is back", isChinese ? "回礼已经放在篮子里。" : "Her return gifts are in the basket.", NoteKind.Info);

    /// <summary>A message the game promoted from its small log to a popup.</summary>
    public static Note? PopText(bool isChinese, string? text)
    {
        // Null text, or text that is only tags and whitespace, yields null, so no note is made.
        var line = Plain(text);
        return line is { Length: > 0 } ? new Note(Source(isChinese), line, null, NoteKind.Info) : null;
    }

    /// <summary>A main-system unlock from the game.</summary>
    public static Note SystemUnlock(IGameWords words, string systemName, string tips) =>
        new(Source(words.IsChinese), Word(words, "SR_Web_CoreUI_SystemUnlockCap", "System unlocked", "系统解锁"), Join(words, new[] { systemName, tips }), NoteKind.Success);

    /// <summary>A new character unlock from the game.</summary>
    public static Note CharacterUnlock(IGameWords words, string survivorName) =>
        new(Source(words.IsChinese), Word(words, "SR_Web_CoreUI1_83", "New survivor unlocked", "新幸存者已解锁"), Join(words, new[] { survivorName, Word(words, "SR_Web_CoreUI1_84", "Choose them from the main menu when you pick a survivor", "可在主菜单「选择幸存者」中开启") }), NoteKind.Success);

    /// <summary>The goal line of a wish report, without its title or numbers.</summary>
    public static string WishLine(IGameWords words, Reopen.Wish wish)
    {
        // Builds the same goal line Wish puts first, so a page row and the note body agree.
        if (wish.ItemConfigId <= 0)
            return Word(words, "WishPool_FinishedText", "Finally did what you always wanted to do.", "终于做了一直想做的事。");
        return Fill(Word(words, "WishText3", "Finally had the {0} you longed for", "终于吃到了盼望已久的【{0}】"), Name(words, wish.ItemConfigId));
    }

    /// <summary>The numbers a wish report awarded, in the game's own words.</summary>
    public static IReadOnlyList<NoteStat> WishStats(IGameWords words, Reopen.Wish wish)
    {
        var stats = new List<NoteStat>();
        // The label comes from the formatted constant. Fill {0} with nothing, trim, drop a
        // trailing '+', then trim again: "Faith +{0}" becomes "Faith +" and then "Faith". The "+"
        // moves into the value, and IsUp is true because both are gains.
        if (wish.FaithValue > 0) stats.Add(new NoteStat(Fill(Word(words, "SR_UI_WishFinished_0", "Faith +{0}", "信念点+{0}"), "").Trim().TrimEnd('+').Trim(), "+" + Number(wish.FaithValue), true));
        if (wish.SurvivalValue > 0) stats.Add(new NoteStat(Word(words, "SR_Web_WishFinished_2", "Survival points", "生存点"), "+" + Number(wish.SurvivalValue), true));
        return stats;
    }

    /// <summary>The defense numbers a finished wave reported.</summary>
    public static IReadOnlyList<NoteStat> WaveStats(IGameWords words, Reopen.Wave wave) =>
    [
        new(Word(words, "SR_Web_TowerWaveReport_2", "Kills", "击杀"), Number(wave.KillCount), true),
        new(Word(words, "SR_Web_TowerWaveReport_3", "Device wear", "装置损耗"), Number(wave.DeviceDamage), false),
        new(Word(words, "SR_Web_TowerWaveReport_4", "Door and window wear", "门窗损耗"), Number(wave.StructureDamage), false),
    ];

    /// <summary>The supplies heading a wave report carries, or null when it carried none.</summary>
    public static string? WaveSupplies(IGameWords words, Reopen.Wave wave)
    {
        // Uses the same rule as Wave's supplies line, so the row body matches the note's last
        // line.
        var supplies = Plain(wave.RewardText);
        return supplies is { Length: > 0 } ? Word(words, "SR_Web_TowerWaveReport_5", "Supplies", "补给") + " " + supplies : null;
    }

    /// <summary>A game item's name, or "#id" when the game doesn't know it.</summary>
    public static string ItemName(IGameWords words, int configId) => Name(words, configId);

    /// <summary>A haul's lines in the notification way: first six, then how many more.</summary>
    public static string ItemLines(IGameWords words, IReadOnlyList<ItemStack> stacks)
    {
        // Only the first MostItemsListed stacks are named. For example, 9 stacks give six name
        // lines plus "+3 more", and an empty list gives "".
        var lines = stacks.Take(MostItemsListed).Select(stack => Name(words, stack.ConfigId) + " x" + Number(stack.Count)).ToList();
        var extra = stacks.Count - lines.Count;
        if (extra > 0) lines.Add(words.IsChinese ? "另有 " + Number(extra) + " 种" : "+" + Number(extra) + " more");
        return string.Join(words.IsChinese ? "，" : ", ", lines);
    }

    /// <summary>
    /// A popup's text as plain text: tags gone, runs of whitespace made one space.
    /// </summary>
    public static string? Plain(string? text) => text is null ? null : Spaces.Replace(Tag.Replace(text, ""), " ").Trim();

    /// <summary>The save's own word for something, else the built-in text for its language.</summary>
    private static string Word(IGameWords words, string id, string english, string chinese)
    {
        // A constant that is null, empty, or only tags and whitespace counts as missing, and the
        // built-in text for the reading is used.
        var text = Plain(words.Constant(id));
        return text is { Length: > 0 } ? text : words.IsChinese ? chinese : english;
    }

    /// <summary>A game item's name, else its number; an item the game lacks is still worth a line.</summary>
    private static string Name(IGameWords words, int configId)
    {
        var name = Plain(words.ItemName(configId));
        // An unknown item still gets a line, e.g. id 1042 shows as "#1042".
        return name is { Length: > 0 } ? name : "#" + Number(configId);
    }

    /// <summary>A card's field, or null when the card lacks it.</summary>
    private static string? Field(Reopen.Skill skill, string name) => skill.Fields.TryGetValue(name, out var value) ? value : null;

    /// <summary>Parts joined by commas, blanks skipped.</summary>
    private static string? Join(IGameWords words, IEnumerable<string> parts)
    {
        // Every part is made plain first, so a part that was only markup is dropped too. No parts
        // left gives null rather than "".
        var kept = parts.Select(Plain).Where(part => !string.IsNullOrEmpty(part)).ToList();
        return kept.Count == 0 ? null : string.Join(words.IsChinese ? "，" : ", ", kept);
    }

    /// <summary>Fills {0}, {1} and on by position, leaving other braces alone.</summary>
    public static string Fill(string format, params string[] values)
    {
        var text = new StringBuilder(format);
        // Replaces literal "{0}", "{1}" and so on in order; a null value becomes "". Braces with
        // anything else inside, such as "{name}", are kept as they are.
        for (var index = 0; index < values.Length; index++) text.Replace("{" + index.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}", values[index] ?? "");
        return text.ToString();
    }

    /// <summary>A whole number's text.</summary>
    private static string Number(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
