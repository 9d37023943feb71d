/*
 * Installs a Harmony prefix on BaseWebView.HandleMessageEmitted that filters the web view's
 * messages. TakeOurs runs on the web view's callback and only parses and enqueues into a
 * ConcurrentQueue. The game loop later drains that queue through TryTake, so producer and consumer
 * can sit on different threads. A false return from the prefix is what makes Harmony skip the
 * game's handler for that message.
 */
using HarmonyLib;
using Vuplex.WebView.Internal;
using Notifications.Core;
using System;
using System.Collections.Concurrent;

namespace Notifications.Adapters;

/// <summary>
/// Takes the phone app's messages off the game's web view before the game
/// handles them: a message with this mod's marker is queued for the game loop
/// and the game's own handler is skipped; anything else goes on to the game.
/// </summary>
internal static class PageMessages
{
    /// <summary>
    /// Set after the first failure, so the callback logs at most once per process.
    /// </summary>
    private static bool _hasReportedFailure;
    private static readonly ConcurrentQueue<PageMessage> Queue = new ConcurrentQueue<PageMessage>();

    /// <summary>
    /// What <see cref="TryTake"/> hands out when nothing is queued.
    /// </summary>
    private static readonly PageMessage Nothing = new PageMessage.Unknown(string.Empty);

    /// <summary>
    /// Where a message that could not be read is reported; a no-op until the
    /// plugin assigns one.
    /// </summary>
    private static Action<string> _log = _ => { };

    public static void Apply(Harmony harmony, Action<string> log)
    {
        // Assigned before patching, so the prefix has the log as soon as it can run.
        _log = log;
        HookPatch.Apply(
            harmony,
            AccessTools.Method(typeof(BaseWebView), "HandleMessageEmitted"),
            typeof(PageMessages),
            nameof(TakeOurs),
            null,
            "listening for the phone app's messages",
            "clicking a row of the phone's list does nothing",
            log);
    }

    /// <summary>
    /// A message the mod claimed from the web view, in order.
    /// </summary>
    public static bool TryTake(out PageMessage message)
    {
        if (Queue.TryDequeue(out PageMessage taken))
        {
            message = taken;
            return true;
        }

        message = Nothing;
        return false;
    }

    /// <summary>
    /// Ours: read once and claimed, so the game's handling of the same text never
    /// runs on it. Anything that fails to read is passed through rather than
    /// eaten, so a message this mod cannot read still reaches the game.
    /// </summary>
    private static bool TakeOurs(string serializedMessage)
    {
        try
        {
            if (!PageMessage.IsOurs(serializedMessage))
            {
                return true;
            }

            Queue.Enqueue(PageMessage.Parse(serializedMessage));
            // Parse runs before the enqueue; if it throws, nothing is queued and the catch below
            // lets the message go on to the game.
            return false;
        }
        catch (Exception ex)
        {
            ReportFailureOnce(ex);
            return true;
        }
    }

    /// <summary>
    /// Failures here run on the game's message callback; logged once rather than
    /// per message.
    /// </summary>
    private static void ReportFailureOnce(Exception ex)
    {
        if (_hasReportedFailure)
        {
            return;
        }

        _hasReportedFailure = true;
        _log("reading a phone app message failed, the game handles it instead: " + ex.Message);
    }
}
