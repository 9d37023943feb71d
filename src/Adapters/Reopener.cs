/*
 * Opens a popup again by calling the same game entry points the hooks patch, with the arguments a
 * toast kept in its Reopen record. IsReopening is raised around the call, so the prefixes let the
 * popup through instead of turning it back into a toast. Open reports the outcome as text: null
 * when the popup was opened, otherwise a reason. Skill popups are kept as a dictionary of
 * invariant-culture strings and rebuilt into a fresh info object.
 */
using GameCore.HotUpdate;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime;
using Notifications.Core;
using System;
using System.Collections.Generic;

namespace Notifications.Adapters;

// Opens a popup from what a toast remembered about it. While it does, the hooks that turn popups
// into toasts stand aside.
internal static partial class Reopener
{
    private const int PairSize = 8;

    /// <summary>
    /// True only while Open runs; the popup hooks return at once while it is set.
    /// </summary>
    public static bool IsReopening { get; private set; }

    /// <summary>
    /// Exceptions from the game are caught and returned as their message. The finally block clears
    /// IsReopening even then, so a failed reopen never leaves the hooks standing aside.
    /// </summary>
    public static string Open(Reopen reopen)
    {
        IsReopening = true;
        try
        {
            return Send(reopen);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
        finally
        {
            IsReopening = false;
        }
    }

    /// <summary>
    /// All eight keys are always written, with numbers as invariant-culture text and null strings
    /// as empty ones.
    /// </summary>
    public static Reopen.Skill SkillOf(ProficiencyLevelUpInfo info) => new(new Dictionary<string, string>
    {
        ["SystemType"] = Text((int)info.SystemType),
        ["OldLevel"] = Text(info.OldLevel),
        ["NewLevel"] = Text(info.NewLevel),
        ["CurrentExp"] = Text(info.CurrentExp),
        ["NextLevelExp"] = Text(info.NextLevelExp),
        ["MaxLevel"] = Text(info.MaxLevel),
        ["SystemName"] = info.SystemName ?? "",
        ["UnlockedAbility"] = info.UnlockedAbility ?? "",
    });

    private static string Send(Reopen reopen)
    {
        switch (reopen)
        {
            case Reopen.Wish wish:
                Ac_WishFinished_WebOpen.SendAction(wish.ItemConfigId, wish.FaithValue, wish.SurvivalValue, wish.BuffId, wish.WishPoolId);
                return null;

            case Reopen.Items items:
                var list = GameItems(items.Stacks);
                // When Mismatch has something to report, the popup is not opened and that text
                // becomes Open's result.
                var shortfall = Mismatch(list, items.Stacks);
                if (shortfall != null)
                {
                    return shortfall;
                }

                Ac_RewardList_OpenAddItem.SendAction(list, GameKinds(items.Kinds), items.BumperCount, items.SuperCount,
                    items.Presentation, items.Desc);
                return null;

            case Reopen.Wave wave:
                // The wave report and the skill popup open through the UI system's logic adapter,
                // which may be absent, so its absence is returned as a reason instead of thrown.
                var adapter = LogicAdapter();
                if (adapter == null)
                {
                    return "the game's UI is not ready";
                }

                adapter.OnTowerWaveReportReady(wave.WaveIndex, wave.KillCount, wave.DeviceDamage, wave.StructureDamage, wave.RewardText);
                return null;

            case Reopen.Skill skill:
                var owner = LogicAdapter();
                if (owner == null)
                {
                    return "the game's UI is not ready";
                }

                owner.OnSkillLevelUpPopupOpen(SkillInfo(skill));
                return null;

            default:
                return "no popup is known for " + reopen.GetType().Name;
        }
    }

    private static LogicAdapter LogicAdapter() => GameSingleton.Existing<ReduxUISystem>()?._logicAdapter;

    // The offset of a field of the game's native list, read off the list's own class.
    private static int ListField(IntPtr listPtr, string name)
    {
        // The field is found by name on the object's own class, and a missing field throws instead
        // of being read.
        var field = IL2CPP.GetIl2CppField(IL2CPP.il2cpp_object_get_class(listPtr), name);
        if (field == IntPtr.Zero)
        {
            throw new InvalidOperationException("the game's item list has no " + name);
        }

        return (int)IL2CPP.il2cpp_field_get_offset(field);
    }

    /// <summary>
    /// Null maps back to null, matching ReadItems in the hooks, which keeps a missing kinds list
    /// null.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.List<int> GameKinds(IReadOnlyList<int> kinds)
    {
        if (kinds == null)
        {
            return null;
        }

        var list = new Il2CppSystem.Collections.Generic.List<int>();
        foreach (var kind in kinds)
        {
            list.Add(kind);
        }

        return list;
    }

    /// <summary>
    /// The reverse of SkillOf, where a missing text field becomes an empty string.
    /// </summary>
    private static ProficiencyLevelUpInfo SkillInfo(Reopen.Skill skill) => new()
    {
        SystemType = (ProficiencyType)Number(skill, "SystemType"),
        OldLevel = Number(skill, "OldLevel"),
        NewLevel = Number(skill, "NewLevel"),
        CurrentExp = Number(skill, "CurrentExp"),
        NextLevelExp = Number(skill, "NextLevelExp"),
        MaxLevel = Number(skill, "MaxLevel"),
        SystemName = skill.Fields.TryGetValue("SystemName", out var name) ? name : "",
        UnlockedAbility = skill.Fields.TryGetValue("UnlockedAbility", out var ability) ? ability : "",
    };

    /// <summary>
    /// A missing key or text that is not a plain integer gives 0; for example "7" gives 7 and ""
    /// gives 0.
    /// </summary>
    private static int Number(Reopen.Skill skill, string field) =>
        skill.Fields.TryGetValue(field, out var value) && int.TryParse(value, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? number
            : 0;

    private static string Text(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
