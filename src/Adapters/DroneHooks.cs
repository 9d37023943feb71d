/*
 * Ties a drone delivery to the received-items popup it produces. A prefix on the game's
 * drone-return settling parses the cargo and registers an expected arrival, and the postfix raises
 * a toast for it. TakeUnload is called when a received-items popup is about to open; it claims the
 * matching popup so that it opens only from the toast. Whenever the toast cannot be raised, the
 * held popup is released back to the game.
 */
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using HarmonyLib;
using Notifications.Core;
using UnityEngine;

namespace Notifications.Adapters;

/// <summary>
/// A drone delivery ends with the received-items popup. The cargo is read off the
/// returning trip before it settles; after it settles a toast is raised, and the
/// matching received-items popup is held back until that toast is clicked.
/// </summary>
internal static class DroneHooks
{
    private const string UnloadDescId = "SR_Web_DroneHub_UnloadDesc";

    private static readonly DroneAwait Await = new();
    private static NoticeDesk? _desk;

    /// <summary>
    /// Carries the arrival from the prefix to the postfix of the same settle call; both reset it.
    /// </summary>
    private static DroneAwait.Arrival? _settling;

    private static SwitchedHook? _settle;

    public static void Apply(Harmony harmony, NoticeDesk desk, Action<string> log)
    {
        _desk = desk;

        _settle = new SwitchedHook(() => HookPatch.Apply(harmony,
            AccessTools.Method(typeof(StrangerTradeActiveManager), nameof(StrangerTradeActiveManager.SettleDroneReturn)),
            typeof(DroneHooks), nameof(BeforeSettle), nameof(AfterSettle),
            on: "drone deliveries become toasts",
            off: "their unload popups stay popups",
            log));
    }

    public static void Use(Switches switches) => _settle?.Use(switches.DroneDelivery);

    /// <summary>
    /// The game is about to open a received-items popup. Returns true when it is held as
    /// the unload panel of a delivery and should not open now.
    /// </summary>
    public static bool TakeUnload(Reopen.Items items)
    {
        if (_desk is not { } desk) return false;
        try
        {
            var arrival = Await.Claim(items, ConstantTextTools.ToConstantTextOrEmpty(UnloadDescId), Time.unscaledTime);
            if (arrival is null) return false;
            // A nonzero ToastId means the delivery's toast is already up, so the popup is attached
            // to that toast; with id 0 the popup is still held.
            if (arrival.ToastId != 0) desk.Attach(arrival.ToastId, items);
            return true;
        }
        catch (Exception e)
        {
            desk.Fail("matching a received-items popup to a drone", e);
            return false;
        }
    }

    private static void BeforeSettle(StrangerTradeActiveManager __instance, DroneTripComponent trip)
    {
        _settling = null;
        if (_desk is not { } desk || trip is null) return;

        try
        {
            // Skips managers that are not the live run's and trips that are already settled.
            if (!GameState.IsLive(__instance) || trip.ReturnSettled) return;
            if (!DroneCargo.HandsOver(__instance.IsLocked, trip.IsBusy(), trip.IsCharity, trip.CargoJson)) return;
            // Deliveries are intercepted only when the desk's handling for this switch is Replace.
            if (desk.ForPopup(desk.Switches.DroneDelivery) != GameToastHandling.Replace) return;

            var cargo = DroneCargo.Parse(trip.CargoJson);
            // An empty cargo registers nothing, so the postfix returns without a toast.
            if (cargo.Count > 0) _settling = Await.Expect(cargo, Time.unscaledTime);
        }
        catch (Exception e)
        {
            desk.Fail("reading a returning drone", e);
        }
    }

    private static void AfterSettle(DroneTripComponent trip)
    {
        var arrival = _settling;
        _settling = null;
        if (arrival is null || _desk is not { } desk) return;

        try
        {
            // If the game did not settle the trip, no toast is raised and the held popup goes
            // back.
            if (trip is null || !trip.ReturnSettled)
            {
                Release(desk, arrival);
                return;
            }

            long id = desk.Raise(
                NoteTexts.Drone(new GameWords(), arrival.Cargo),
                arrival.Popup!,
                () => OpenUnload(desk, arrival));

            // Raise returns 0 when no toast was made, and the popup is then released. Otherwise
            // the id lets a later TakeUnload attach its popup to this toast.
            if (id == 0) Release(desk, arrival);
            else arrival.ToastId = id;
        }
        catch (Exception e)
        {
            desk.Fail("raising a drone delivery toast", e);
            // Releasing after a failure keeps the received-items popup from staying held forever.
            Release(desk, arrival);
        }
    }

    private static void OpenUnload(NoticeDesk desk, DroneAwait.Arrival arrival)
    {
        if (arrival.Popup is { } items) desk.OpenPopup(items);
    }

    /// <summary>The popup will not come through this toast, so let the game have it, unless a popup switch says it stays unopened.</summary>
    private static void Release(NoticeDesk desk, DroneAwait.Arrival arrival)
    {
        if (Await.GiveUp(arrival) is { } kept && !desk.KeepOpen(PopupKind.Items)) desk.OpenPopup(kept);
    }
}
