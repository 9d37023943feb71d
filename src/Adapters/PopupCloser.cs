/*
 * Closes full-window popups that a toast has taken over, using the game's own close actions.
 * Callers register a close with CloseOnceOpen or withdraw it with KeepOpen, and the pending set
 * keeps each request with the frame count and unscaled time it was made at. Each Tick asks that
 * set which steps are due, handing it SightOf so it can look at the window itself. It then sends
 * the close, notes progress or logs a popup left on screen. Every read of game state is wrapped,
 * so a failure is logged once per description and answered with a neutral value.
 */
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Notifications.Core;
using System.Linq;

namespace Notifications.Adapters;

// Gets a popup off the screen once a toast stands in for it.
//
// A popup goes away through the game's own close action, the one its close button role closes it
// with.
//
// The popup's open action and the toast's raising are in the same frame, so whether the popup
// actually ended up open is checked on a later frame.
internal sealed class PopupCloser
{
    /// <summary>
    /// Routine progress goes to _note, while failures, a popup left visible and a given-up close go
    /// to _log.
    /// </summary>
    private readonly Action<string> _log;
    private readonly Action<string> _note;
    /// <summary>
    /// Built once here and reused on every Tick, instead of converting the SightOf method group to
    /// a new delegate on each call.
    /// </summary>
    private readonly Func<PopupKind, PopupSight> _sight;
    private readonly PendingCloses _pending = new();
    /// <summary>
    /// Keys are the descriptions passed to Fail, and the popup's name is part of each, so the same
    /// failure for two kinds is reported once for each.
    /// </summary>
    private readonly HashSet<string> _reportedFailures = new();

    public PopupCloser(Action<string> log, Action<string> note)
    {
        _log = log;
        _note = note;
        _sight = SightOf;
    }

    // The popup is taken over by its toast, so it has to come down. It may not be up yet when it is
    // taken over, so the window is asked for again rather than assumed.
    public void CloseOnceOpen(PopupKind kind) => _pending.Expect(kind, UnityEngine.Time.frameCount, UnityEngine.Time.unscaledTime);

    // The popup turned out not to be taken over after all, so it must stay up.
    public bool KeepOpen(PopupKind kind) => _pending.Cancel(kind);

    /// <summary>
    /// Unity's unscaled time keeps running when the time scale is slowed or set to zero, so waits
    /// measured against it are not stretched by a paused game.
    /// </summary>
    public void Tick()
    {
        foreach (CloseStep step in _pending.Due(UnityEngine.Time.frameCount, UnityEngine.Time.unscaledTime, _sight))
        {
            switch (step)
            {
                // Close and CloseAgain both send the popup's close action; only the line that is
                // noted differs.
                case CloseStep.Close close:
                    Close(close.Kind, close.Line);
                    break;
                case CloseStep.CloseAgain again:
                    Close(again.Kind, again.Line);
                    break;
                case CloseStep.Settled settled:
                    _note(settled.Line);
                    break;
                // A popup still on screen is logged with a snapshot of the UI, so the log shows
                // what else was open at that moment.
                case CloseStep.LeftVisible left:
                    _log(left.Line + "; " + Afterwards());
                    break;
                case CloseStep.Quiet quiet:
                    _note(quiet.Line);
                    break;
                case CloseStep.GiveUp stop:
                    _log(stop.Line);
                    break;
            }
        }
    }

    /// <summary>
    /// The note is written only after the close action returned; a throwing close is reported
    /// through Fail under the popup's name, once per kind.
    /// </summary>
    private void Close(PopupKind kind, string line)
    {
        try
        {
            SendClose(kind);
            _note(line);
        }
        catch (Exception ex)
        {
            Fail("closing the " + PopupKinds.Name(kind) + ", which stays up", ex);
        }
    }

    // What should have been hidden, whether a window that blocks the hotkeys is up, and what else
    // is open.
    private string Afterwards()
    {
        // Only kinds whose sight is Full are listed, since a received-items window showing a
        // summary is not one a toast stands in for; its state appears in the received-items part
        // instead.
        var stillUp = PopupKinds.All.Where(kind => SightOf(kind) == PopupSight.Full).Select(PopupKinds.Name).ToList();
        return "popups a toast stands in for still up: "
            + (stillUp.Count == 0 ? "none" : string.Join(", ", stillUp))
            + "; received-items window: " + ItemsWindow()
            + "; a window that blocks hotkeys is up: " + IsModalUp()
            + "; open: " + OpenUiNames();
    }

    // Each popup has its own close action, sent through its own close button's role. An unknown kind
    // means none exists, which is a bug, so it is an error rather than something skipped.
    private static void SendClose(PopupKind kind)
    {
        switch (kind)
        {
            case PopupKind.Wish:
                GameCore.HotUpdate.ReduxUI.Ac_WishFinished_WebClose.SendAction();
                break;
            case PopupKind.Items:
                GameCore.HotUpdate.ReduxUI.Ac_RewardList_CloseUI.SendAction();
                break;
            case PopupKind.Wave:
                // The game's own close, both halves: the close notice and the window's close action.
                GameCore.HotUpdate.EventDispatcherTools.NotifyGlobal(GameCore.HotUpdate.EnumNotify_Lifecycle.Wolfe_WaveReport_Close);
                GameCore.HotUpdate.ReduxUI.Ac_TowerWaveReport_WebClose.SendAction();
                break;
            case PopupKind.Skill:
                GameCore.HotUpdate.ReduxUI.Ac_SkillLevelUpPopup_Close.SendAction();
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }
    }

    // Whether the popup would show its real window instead of the toast.
    private PopupSight SightOf(PopupKind kind)
    {
        try
        {
            // No UI system, or the popup's window class not active, both read as Down.
            var ui = GameSingleton.Existing<GameCore.HotUpdate.ReduxUI.ReduxUISystem>();
            if (ui == null || !ui.IsUIActive(WebUiOf(kind)))
            {
                return PopupSight.Down;
            }

            // Only the received-items window has two forms, so every other active popup counts as
            // shown in full.
            if (kind != PopupKind.Items)
            {
                return PopupSight.Full;
            }

            // The received-items window shows either the full list or a summary of it.
            var presentation = ItemsPresentation(ui);
            // For example, an active received-items window whose presentation cannot be read, or
            // is not a full one, answers Summary rather than Down.
            return presentation != null && Notifications.Core.ItemPopup.IsFull(presentation) ? PopupSight.Full : PopupSight.Summary;
        }
        catch (Exception ex)
        {
            Fail("asking whether the " + PopupKinds.Name(kind) + " is up", ex);
            // A failed check answers Down, the same as a window that is not up.
            return PopupSight.Down;
        }
    }

    /// <summary>
    /// Answers unknown with no UI system and closed when the window is not active. Otherwise it
    /// answers the presentation string itself, or unreadable when that string cannot be read or
    /// reading throws.
    /// </summary>
    private string ItemsWindow()
    {
        try
        {
            var ui = GameSingleton.Existing<GameCore.HotUpdate.ReduxUI.ReduxUISystem>();
            if (ui == null)
            {
                return "unknown";
            }

            if (!ui.IsUIActive(WebUiOf(PopupKind.Items)))
            {
                return "closed";
            }

            return ItemsPresentation(ui) ?? "unreadable";
        }
        catch (Exception ex)
        {
            Fail("reading the received-items window", ex);
            return "unreadable";
        }
    }

    // How the received-items window presents what it shows, read off its state.
    private static string ItemsPresentation(GameCore.HotUpdate.ReduxUI.ReduxUISystem ui) =>
        ui.GetStateByUI(WebUiOf(PopupKind.Items))?.TryCast<GameCore.HotUpdate.ReduxUI.State_Web_RewardList>()?.Presentation?.Value;

    // Whether a window that blocks the toggle hotkeys is up, by the game's own test of this.
    private string IsModalUp()
    {
        try
        {
            // With no UI system the null-conditional call gives null, which the switch turns into
            // unknown.
            return GameSingleton.Existing<GameCore.HotUpdate.ReduxUI.ReduxUISystem>()?.HasModalUIOpenExcept(null) switch
            {
                true => "yes",
                false => "no",
                null => "unknown",
            };
        }
        catch (Exception ex)
        {
            Fail("asking whether a window that blocks hotkeys is up", ex);
            return "unknown";
        }
    }

    private string OpenUiNames()
    {
        try
        {
            var ui = GameSingleton.Existing<GameCore.HotUpdate.ReduxUI.ReduxUISystem>();
            if (ui == null)
            {
                return "unknown";
            }

            // The game fills a native list passed to it, and the names are copied one by one into
            // a managed list so string.Join can use them.
            var names = new Il2CppSystem.Collections.Generic.List<string>();
            var list = new List<string>();
            ui.GetOpenUITypeNames(names);
            for (var index = 0; index < names.Count; index++)
            {
                list.Add(names[index]);
            }

            return list.Count == 0 ? "none" : string.Join(", ", list);
        }
        catch (Exception ex)
        {
            Fail("listing the open windows", ex);
            return "unreadable";
        }
    }

    // The popup's own window class: the one its toggle button's role opens and closes.
    private static Il2CppSystem.Type WebUiOf(PopupKind kind) => kind switch
    {
        PopupKind.Wish => Il2CppType.Of<GameCore.HotUpdate.ReduxUI.WebUI_WishFinished>(),
        PopupKind.Items => Il2CppType.Of<GameCore.HotUpdate.ReduxUI.WebUI_RewardList>(),
        PopupKind.Wave => Il2CppType.Of<GameCore.HotUpdate.ReduxUI.WebUI_TowerWaveReport>(),
        PopupKind.Skill => Il2CppType.Of<GameCore.HotUpdate.ReduxUI.WebUI_SkillLevelUpPopup>(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    // Reported once per thing, so a game that never yields the answer does not turn the log into noise.
    private void Fail(string doing, Exception ex)
    {
        // HashSet.Add answers false for a description already seen, so repeats are dropped
        // silently.
        if (_reportedFailures.Add(doing))
        {
            _log("failed " + doing + " (logged once): " + ex);
        }
    }
}
