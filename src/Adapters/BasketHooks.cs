/*
 * Patches the game's basket-return settling with a prefix and a postfix. The prefix records how
 * many returns were pending on the live run's manager. The postfix compares that with the count
 * afterwards and raises a toast without a popup when a basket came back.
 */
using GameCore.HotUpdate.Battle.Logic;
using HarmonyLib;
using Notifications.Core;

namespace Notifications.Adapters;

/// <summary>
/// Raises a toast when a neighbour's basket comes back, judged by the count of pending
/// returns before and after the game settles them.
/// </summary>
internal static class BasketHooks
{
    private static NoticeDesk? _desk;
    private static SwitchedHook? _settle;

    /// <summary>
    /// -1 means the prefix recorded nothing, so the postfix must not raise a toast.
    /// </summary>
    private static int _scheduledBefore = -1;

    public static void Apply(Harmony harmony, NoticeDesk desk, Action<string> log)
    {
        _desk = desk;

        _settle = new SwitchedHook(() => HookPatch.Apply(harmony,
            AccessTools.Method(typeof(NeighborBasketReturnManager), nameof(NeighborBasketReturnManager.SettleReturn)),
            typeof(BasketHooks), nameof(BeforeSettle), nameof(AfterSettle),
            on: "basket returns raise a toast",
            off: "a returning basket shows no toast",
            log));
    }

    public static void Use(Switches switches) => _settle?.Use(switches.BasketBack);

    private static void BeforeSettle(NeighborBasketReturnManager __instance)
    {
        // Reset first so a count from an earlier call can never reach the next postfix.
        _scheduledBefore = -1;
        if (_desk is not { Switches.BasketBack: true } desk) return;

        try
        {
            if (!IsLive(__instance)) return;
            // A null list counts as zero pending returns.
            _scheduledBefore = __instance.pendingReturns?.Count ?? 0;
        }
        catch (Exception e)
        {
            desk.Fail("reading a returning basket", e);
        }
    }

    private static void AfterSettle(NeighborBasketReturnManager __instance)
    {
        int before = _scheduledBefore;
        _scheduledBefore = -1;
        // Read and cleared before any check, which pairs each postfix with only its own prefix.
        if (before < 0 || _desk is not { } desk) return;

        try
        {
            if (!BasketReturn.CameBack(before, __instance.pendingReturns?.Count ?? 0)) return;
            // The null popup means clicking this toast opens nothing.
            desk.Raise(NoteTexts.BasketBack(new GameWords().IsChinese), null);
        }
        catch (Exception e)
        {
            desk.Fail("raising a basket toast", e);
        }
    }

    /// <summary>Only the live run's own basket manager counts.</summary>
    private static bool IsLive(NeighborBasketReturnManager manager) =>
        GameSingleton.Existing<BattleLogicWorld>()?._NeighborBasketReturnManager?.Pointer == manager.Pointer;
}
