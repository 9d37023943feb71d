/*
 * A Unity component whose Update runs the mod's per-frame work through static slots the plugin
 * fills. Each frame the ledger follows the current save and flushes, then the phone app ticks,
 * then the popup closer ticks. Every step has its own try, so one step that fails does not stop
 * the others in that frame. On quit the ledger is flushed with force, and then Settle is called.
 */
using Notifications.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Notifications.Adapters;

/// <summary>
/// Drives the ledger, the phone app and the popup closer every frame, and saves
/// the history once more as the game quits so the newest records are in the file
/// rather than still in memory.
/// </summary>
public sealed class NoteTicker : MonoBehaviour
{
    // A failure inside the game's frame loop is logged once per kind rather than
    // once per frame, and at most this many kinds for the whole process.
    private const int MostFailuresLogged = 20;
    /// <summary>
    /// Keys join the step, the exception type and its message; once it holds MostFailuresLogged
    /// keys, nothing more is logged.
    /// </summary>
    private static readonly HashSet<string> ReportedFailures = new HashSet<string>();

    internal static Ledger? Ledger;
    internal static PhoneApp? Phone;
    internal static PopupCloser? Closer;

    /// <summary>
    /// Where a frame's failure is reported; a no-op until the plugin assigns it.
    /// </summary>
    internal static Action<string> Log = _ => { };

    /// <summary>
    /// Called on quit after the forced flush; a no-op until the plugin assigns it.
    /// </summary>
    internal static Action Settle = () => { };

    /// <summary>
    /// Il2CppInterop creates this component through the native-pointer constructor.
    /// </summary>
    public NoteTicker(IntPtr pointer)
        : base(pointer)
    {
    }

    private void Update()
    {
        // Unscaled, so a paused game clock does not hold back a flush.
        double now = Time.unscaledTime;
        if (Ledger is not null)
        {
            try
            {
                Ledger.Follow(GameState.IsInGame(), GameState.SaveKey(), now);
            }
            catch (Exception ex)
            {
                Report("following the save", ex);
            }

            try
            {
                Ledger.Flush(now);
            }
            catch (Exception ex)
            {
                Report("saving the history", ex);
            }
        }

        if (Phone is not null)
        {
            try
            {
                Phone.Tick(now);
            }
            catch (Exception ex)
            {
                Report("updating the phone app", ex);
            }
        }

        if (Closer is not null)
        {
            try
            {
                Closer.Tick();
            }
            catch (Exception ex)
            {
                Report("closing popups a toast stood in for", ex);
            }
        }
    }

    private void OnApplicationQuit()
    {
        try
        {
            if (Ledger is not null)
            {
                Ledger.Flush(Time.unscaledTime, force: true);
            }

            Settle();
        }
        catch (Exception ex)
        {
            Report("saving the history on quit", ex);
        }
    }

    private static void Report(string doing, Exception ex)
    {
        // Count is checked before Add, so the cap holds for new kinds too. Example: a
        // NullReferenceException with the same message from Phone.Tick on every frame is logged
        // once under "updating the phone app".
        if (ReportedFailures.Count < MostFailuresLogged && ReportedFailures.Add(doing + ex.GetType().Name + ex.Message))
        {
            Log(doing + " failed (each failure logged once): " + ex);
        }
    }
}
