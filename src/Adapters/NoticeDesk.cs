/*
 * Carries out the notice flow's outbound calls by passing them to the toast bridge, the popup
 * closer, the ledger and Reopener. ForPopup and ForGameToast pick a handling from the switches and
 * the live toast setting, and choose Leave when that setting cannot be read. IsGameShowing then
 * builds the notice and routes it through NoticeRoute. OpenPopup and OpenRow serve clicks on
 * toasts and on rows of the phone list. Failures are logged once per description through Fail.
 */
using Notifications.Core;
using System;
using System.Collections.Generic;

namespace Notifications.Adapters;

/// <summary>
/// Everything the notice flow asks of the game: raising a toast,
/// reopening a popup, and closing popups a toast stood in for.
///
/// Whether toasts are shown is asked per notice rather than cached, since the
/// setting can change at any time.
/// </summary>
internal sealed class NoticeDesk : INoticeOut
{
    /// <summary>
    /// Keyed by the doing text only, so a second, different exception while doing the same thing is
    /// not logged.
    /// </summary>
    private readonly HashSet<string> _reportedFailures = new HashSet<string>();

    public NoticeDesk(Switches switches, Ledger ledger, ToastBridge toasts, PopupCloser closer, Action<string> log)
    {
        Switches = switches;
        _ledger = ledger;
        _toasts = toasts;
        _closer = closer;
        _log = log;
    }

    public Switches Switches { get; private set; }

    /// <summary>
    /// Takes switches read after the desk was built.
    /// </summary>
    public void UseSwitches(Switches switches)
    {
        Switches = switches;
    }

    private readonly Ledger _ledger;
    private readonly ToastBridge _toasts;
    private readonly PopupCloser _closer;
    private readonly Action<string> _log;

    public GameToastHandling ForPopup(bool isSwitchOn)
    {
        bool? toastsShown = AreToastsShown();
        // An unreadable setting gives Leave, which IsGameShowing answers with true.
        return toastsShown is null
            ? GameToastHandling.Leave
            : Handling.Popup(isSwitchOn, toastsShown.Value);
    }

    public GameToastHandling ForGameToast(bool isGroupOn)
    {
        bool? toastsShown = AreToastsShown();
        return toastsShown is null
            ? GameToastHandling.Leave
            : Handling.GameToast(isGroupOn, Switches.KeepGameToastLook, toastsShown.Value);
    }

    public bool IsGameShowing(string what, GameToastHandling handling, Func<(Note Note, Reopen Reopen)?> build)
    {
        if (handling == GameToastHandling.Leave)
        {
            // True means the game keeps showing its own notice, and build is never called.
            return true;
        }

        try
        {
            (Note Note, Reopen Reopen)? built = build();
            // A null build result also leaves the game showing it.
            return built is null || NoticeRoute.IsGameShowing(handling, built.Value.Note, built.Value.Reopen, this);
        }
        catch (Exception ex)
        {
            Fail("reading the " + what, ex);
            // Any failure in build or routing falls back to the game showing the notice, logged
            // once under what.
            return true;
        }
    }

    public bool Raise(Note note, Reopen reopen)
    {
        // Without a reopen the toast has no click action.
        Action onClick = reopen is null ? null : () => OpenPopup(reopen);
        // Success here means Show returned a nonzero toast id.
        return _toasts.Show(note, reopen, onClick) != 0;
    }

    /// <summary>
    /// The ledger's copy of a notice whose popup the game is already showing: the
    /// popup is the record of it, so no toast rides along.
    /// </summary>
    public void Keep(Note note, Reopen reopen)
    {
        _ledger.RecordLocal(note, DateTime.UtcNow, GameState.Stamp(), reopen);
    }

    /// <summary>
    /// A toast with its own click action. The raised toast's id comes back so the
    /// reopen it carries can be filled in later.
    /// </summary>
    public long Raise(Note note, Reopen reopen, Action onClick)
    {
        return _toasts.Show(note, reopen, onClick);
    }

    /// <summary>
    /// Fills in the reopen of a toast already raised.
    /// </summary>
    public void Attach(long toastId, Reopen reopen)
    {
        _toasts.Attach(toastId, reopen);
    }

    public void CloseOnceOpen(PopupKind kind)
    {
        _closer.CloseOnceOpen(kind);
    }

    public bool KeepOpen(PopupKind kind)
    {
        return _closer.KeepOpen(kind);
    }

    public void OpenPopup(Reopen reopen)
    {
        // The popup's kind is passed to the closer's KeepOpen before Reopener.Open runs.
        KeepOpen(PopupKinds.Of(reopen));
        string failure = Reopener.Open(reopen);
        if (failure is not null)
        {
            _log("could not open the " + reopen.GetType().Name + " popup again: " + failure);
        }
    }

    /// <summary>
    /// A row the player clicked in the phone app's list: its popup opens again,
    /// or its toast is activated.
    /// </summary>
    public void OpenRow(long seq)
    {
        // With no current history, RowClick.For is handed null; any click kind other than Popup or
        // Toast does nothing.
        RowClick click = RowClick.For(_ledger.Current?.Find(seq));
        switch (click)
        {
            case RowClick.Popup popup:
                OpenPopup(popup.Reopen);
                break;
            case RowClick.Toast toast:
                if (!ExiledToolkit.Toasts.Activate(new ExiledToolkit.ToastId(toast.ToastId)))
                {
                    // The toast is gone, so the row stops pointing at it.
                    _ledger.ForgetToast(seq);
                }

                break;
        }
    }

    private bool? AreToastsShown()
    {
        try
        {
            return _toasts.AreShown();
        }
        catch (Exception ex)
        {
            Fail("asking the Toolkit whether toasts are shown", ex);
            return null;
        }
    }

    public void Fail(string doing, Exception ex)
    {
        if (_reportedFailures.Add(doing))
        {
            _log("failed " + doing + ", the game shows it as usual (logged once): " + ex);
        }
    }
}
