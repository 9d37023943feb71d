/*
 * Patches the four popup-opening game methods with prefixes that build a note and its reopen from
 * the popup's arguments and offer them to the NoticeDesk. When the desk answers that the game is
 * not showing its own popup, the popup's close is scheduled with the desk. Apply must run first:
 * it stores the desk and wraps each patch in a SwitchedHook, and Use then turns each hook on or
 * off from the switches. Received-items popups are filtered further: summaries and empty grants
 * are left alone, and a drone's unload is only closed.
 */
using BepInEx.Unity.IL2CPP;
using GameCore.HotUpdate;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Notifications.Core;
using System;
using System.Collections.Generic;

namespace Notifications.Adapters;

// The four game popups toasts can stand in for, together with the action each one opens with.
//
// Each is a full-window popup, hooked before the game opens it.
internal static class PopupHooks
{
    /// <summary>
    /// Set by Apply; until then every prefix returns at once.
    /// </summary>
    private static NoticeDesk _desk;
    private static SwitchedHook _wish;
    private static SwitchedHook _items;
    private static SwitchedHook _wave;
    private static SwitchedHook _skill;

    /// <summary>
    /// Each patch is handed over as a lambda, so when it is actually applied is left to its
    /// SwitchedHook.
    /// </summary>
    public static void Apply(Harmony harmony, NoticeDesk desk, Action<string> log)
    {
        _desk = desk;

        _wish = new SwitchedHook(() =>
            HookPatch.Apply(harmony, AccessTools.Method(typeof(Ac_WishFinished_WebOpen), nameof(Ac_WishFinished_WebOpen.SendAction)),
                typeof(PopupHooks), nameof(BeforeWish), null,
                "wish popups become toasts", "they stay popups", log));

        // The open action is looked up by its exact parameter list, so only this overload is
        // patched.
        _items = new SwitchedHook(() =>
            HookPatch.Apply(harmony, AccessTools.Method(typeof(Ac_RewardList_OpenAddItem), nameof(Ac_RewardList_OpenAddItem.SendAction),
                    [typeof(Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.KeyValuePair<int, int>>),
                        typeof(Il2CppSystem.Collections.Generic.List<int>), typeof(int), typeof(int), typeof(string), typeof(string)]),
                typeof(PopupHooks), nameof(BeforeItems), null,
                "received-items popups become toasts", "they stay popups", log));

        _wave = new SwitchedHook(() =>
            HookPatch.Apply(harmony, AccessTools.Method(typeof(LogicAdapter), nameof(LogicAdapter.OnTowerWaveReportReady)),
                typeof(PopupHooks), nameof(BeforeWave), null,
                "zombie wave reports become toasts", "they stay popups", log));

        _skill = new SwitchedHook(() =>
            HookPatch.Apply(harmony, AccessTools.Method(typeof(LogicAdapter), nameof(LogicAdapter.OnSkillLevelUpPopupOpen)),
                typeof(PopupHooks), nameof(BeforeSkill), null,
                "skill level-up popups become toasts", "they stay popups", log));
    }

    /// <summary>
    /// Calls before Apply do nothing, since the hooks are still null. The received-items hook stays
    /// on when either ItemsReceived or DroneDelivery is on, because drone unloads arrive through
    /// the same popup.
    /// </summary>
    public static void Use(Switches switches)
    {
        _wish?.Use(switches.WishFulfilled);
        _items?.Use(switches.ItemsReceived || switches.DroneDelivery);
        _wave?.Use(switches.WaveReport);
        _skill?.Use(switches.SkillLevelUp);
    }

    // Harmony hands the arguments over by name, so these keep the game's own parameter names.
    private static void BeforeWish(int ItemConfigId, int FaithValue, int SurvivalValue, int BuffId, int WishPoolId)
    {
        // A popup opened by Reopener is a toast's own reopen, so turning it into a toast again is
        // skipped.
        if (Reopener.IsReopening || _desk is not { } desk)
        {
            return;
        }

        StandIn(desk, PopupKind.Wish, desk.Switches.WishFulfilled, () =>
        {
            var reopen = new Reopen.Wish(ItemConfigId, FaithValue, SurvivalValue, BuffId, WishPoolId);
            var words = new GameWords();
            return (NoteTexts.Wish(words, reopen, words.BuffName(BuffId)), reopen);
        });
    }

    private static void BeforeItems(Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.KeyValuePair<int, int>> ItemGetList,
        Il2CppSystem.Collections.Generic.List<int> ItemKinds, int BumperCount, int SuperCount, string Presentation, string Desc)
    {
        if (Reopener.IsReopening || _desk is not { } desk)
        {
            return;
        }

        // A popup that only shows a summary of its grant is left as it is.
        if (!Notifications.Core.ItemPopup.IsFull(Presentation))
        {
            return;
        }

        // A popup whose arguments cannot be read is left up, and the failure goes to the desk.
        Reopen.Items reopen;
        try
        {
            reopen = ReadItems(ItemGetList, ItemKinds, BumperCount, SuperCount, Presentation, Desc);
        }
        catch (Exception ex)
        {
            desk.Fail("reading a received-items popup", ex);
            return;
        }

        // No stacks, as when the game passes a null list, means there is nothing to toast, so the
        // popup is shown as it is.
        if (reopen.Stacks.Count == 0)
        {
            return;
        }

        // A drone's unload is taken over by the drone hooks; its popup only has to come down.
        if (DroneHooks.TakeUnload(reopen))
        {
            // Only the close is scheduled here; no note is offered for a taken unload.
            desk.CloseOnceOpen(PopupKind.Items);
            return;
        }

        // Only the ItemsReceived switch is passed on here, even though the hook itself may be on
        // for DroneDelivery alone.
        StandIn(desk, PopupKind.Items, desk.Switches.ItemsReceived, () => (NoteTexts.Items(new GameWords(), reopen), reopen));
    }

    private static void BeforeWave(int waveIndex, int killCount, int deviceDamage, int structureDamage, string rewardText)
    {
        if (Reopener.IsReopening || _desk is not { } desk)
        {
            return;
        }

        StandIn(desk, PopupKind.Wave, desk.Switches.WaveReport, () =>
        {
            var reopen = new Reopen.Wave(waveIndex, killCount, deviceDamage, structureDamage, rewardText);
            return (NoteTexts.Wave(new GameWords(), reopen), reopen);
        });
    }

    // The reopen is a snapshot of the info object.
    private static void BeforeSkill(ProficiencyLevelUpInfo info)
    {
        if (Reopener.IsReopening || _desk is not { } desk)
        {
            return;
        }

        StandIn(desk, PopupKind.Skill, desk.Switches.SkillLevelUp, () =>
        {
            // A null info gives the desk a null result instead of a note.
            if (info == null)
            {
                return null;
            }

            var reopen = Reopener.SkillOf(info);
            return (NoteTexts.Skill(new GameWords(), reopen), reopen);
        });
    }

    // Unless the game is to show its own popup, that popup is closed once it is up. The note is
    // built only when it is needed.
    private static void StandIn(NoticeDesk desk, PopupKind kind, bool isSwitchOn, Func<(Note, Reopen)?> build)
    {
        if (!desk.IsGameShowing(PopupKinds.Name(kind), desk.ForPopup(isSwitchOn), build))
        {
            desk.CloseOnceOpen(kind);
        }
    }

    // The received-items popup receives its grants as two native lists: pairs of item ID and count,
    // and the kinds as a list of their own.
    private static Reopen.Items ReadItems(
        Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.KeyValuePair<int, int>> list,
        Il2CppSystem.Collections.Generic.List<int> kinds, int bumperCount, int superCount, string presentation, string desc)
    {
        // For example, pairs (101, 3) and (205, 1) become ItemStack(101, 3) and ItemStack(205, 1),
        // in list order.
        var stacks = new List<ItemStack>();
        if (list != null)
        {
            for (var index = 0; index < list.Count; index++)
            {
                var pair = list[index];
                stacks.Add(new ItemStack(pair.Key, pair.Value));
            }
        }

        // A null kinds list stays null rather than empty, and Reopener's GameKinds turns it back
        // into null when the popup is reopened.
        List<int> kindList = null;
        if (kinds != null)
        {
            kindList = new List<int>();
            for (var index = 0; index < kinds.Count; index++)
            {
                kindList.Add(kinds[index]);
            }
        }

        return new Reopen.Items(stacks, kindList, bumperCount, superCount, presentation, desc);
    }
}
