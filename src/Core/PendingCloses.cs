/*
 * Tracks taps on popups by kind and, from per-frame calls to Due, turns them into close steps,
 * while also routing notices, classifying item popups and choosing what a history row press does.
 * Expect records a tap and Cancel drops it. Each Due then gives up on stale taps, either watches
 * the one close in flight or sends the next, and finally reports quiet. The dictionary of waiting
 * taps, the close in flight, the last closed kind and the last busy time are shared across calls,
 * so every call must come from the same frame loop. NoticeRoute, ItemPopup and RowClick are
 * stateless decisions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Notifications.Core
{
    /// <summary>
    /// Closes the popups a tap aimed at, one step at a time.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A close counts only after the popup clearly went down. A close whose popup was never seen going down is sent
    /// again, up to a limit, after which the popup is reported as left visible.
    /// </para>
    /// <para>
    /// The presses are sent a few frames apart. Two presses in the same frame read the same popup state and both give up
    /// on the card, because its answer to a close lands in the frame after the press that sent it; the gap is what lets
    /// the second see the first respected.
    /// </para>
    /// <para>
    /// A tap is given up on once it has waited a few seconds and its popup is not fully up. The choice reads only what it
    /// is told - the frame and the time it runs on, what each popup looks like then, and the records.
    /// </para>
    /// </remarks>
    public sealed class PendingCloses
    {
        /// <summary>
        /// GiveUps compares this to the time a tap was recorded. A tap recorded at 10.0s is dropped
        /// from 15.0s on if its popup is not Full.
        /// </summary>
        public const double GiveUpSeconds = 5.0;
        /// <summary>
        /// A close is answered only when both settle limits have passed. Sent on frame 100 at
        /// 2.00s, it is answered at frame 103 at the earliest, and only if the time is 2.05s or
        /// later.
        /// </summary>
        public const int SettleFrames = 3;
        public const double SettleSeconds = 0.05;
        /// <summary>
        /// The first Send counts as close 1 and one CloseAgain makes 2. A second landing whose
        /// descent was not seen then gives LeftVisible.
        /// </summary>
        public const int MostCloses = 2;

        /// <summary>
        /// How long nothing has been coming up after the closes before a tap counts as spent.
        /// </summary>
        public const double QuietSeconds = 0.75;

        // The taps still waiting for their popup, by kind, with the frame and time each was recorded.
        private readonly Dictionary<PopupKind, Pending> _pending = new Dictionary<PopupKind, Pending>();
        /// <summary>
        /// The one close in flight. While it is set, no other close is sent.
        /// </summary>
        private Sent? _settling;
        /// <summary>
        /// The kind whose close was answered last. It is kept until Quiet reports it, and while it
        /// is set Due does not return early.
        /// </summary>
        private PopupKind? _lastClosed;
        private double _lastBusy;

        public void Expect(PopupKind kind, int frame, double now)
        {
            // A repeat tap on the same kind overwrites the record, restarting its frame and its
            // five-second wait.
            _pending[kind] = new Pending(frame, now);
        }

        // The tap that aimed at this popup stopped waiting for it, so its record has to go too. A new tap on the kind
        // records it again.
        public bool Cancel(PopupKind kind)
        {
            // Dropping the close in flight as well means it is neither answered nor sent again.
            if (_settling is { } settling && settling.Kind == kind)
            {
                _settling = null;
            }

            return _pending.Remove(kind);
        }

        /// <summary>
        /// What this frame does about each tap still waiting, given what each popup looks like now: the ones given up on,
        /// and - at most one - the close to send. Nothing comes back until one of the kinds could be a tap's, either still
        /// waiting or only the last one closed.
        /// </summary>
        public IReadOnlyList<CloseStep> Due(int frame, double now, Func<PopupKind, PopupSight> sight)
        {
            if (_settling is null && _pending.Count == 0 && _lastClosed is null)
            {
                return Array.Empty<CloseStep>();
            }

            // Give-ups run first, so a tap dropped here cannot also be picked for a close. Quiet
            // runs last and sees any answer this frame gave, and an answer sets the busy time to
            // now, so quiet never comes in the same frame.
            var steps = GiveUps(frame, now, sight);
            if (NextClose(frame, now, sight) is { } close)
            {
                steps.Add(close);
            }

            if (Quiet(now) is { } quiet)
            {
                steps.Add(quiet);
            }

            return steps;
        }

        private List<CloseStep> GiveUps(int frame, double now, Func<PopupKind, PopupSight> sight)
        {
            var steps = new List<CloseStep>();
            // The dictionary is copied because entries are removed during the loop.
            foreach (var (kind, pending) in _pending.ToList())
            {
                // A tap is kept if this is still its recorded frame, if under five seconds have
                // passed, or if its popup is fully up.
                if (frame <= pending.Frame || now - pending.Since < GiveUpSeconds || sight(kind) == PopupSight.Full)
                {
                    continue;
                }

                _pending.Remove(kind);
                steps.Add(new CloseStep.GiveUp(kind));
            }

            return steps;
        }

        // What is unsettled is answered first and nothing else happens until it is, so a click between the close and its
        // answer cannot act on a popup the close is already closing.
        private CloseStep? NextClose(int frame, double now, Func<PopupKind, PopupSight> sight)
        {
            if (_settling is { } settling)
            {
                return Watch(settling, frame, now, sight(settling.Kind));
            }

            if (FirstUp(frame, sight) is not { } kind)
            {
                return null;
            }

            return Send(kind, frame, now);
        }

        private PopupKind? FirstUp(int frame, Func<PopupKind, PopupSight> sight)
        {
            // The oldest recorded frame goes first and ties are broken by kind. A tap recorded
            // this frame waits at least one frame.
            foreach (var (kind, pending) in _pending.OrderBy(entry => entry.Value.Frame).ThenBy(entry => entry.Key))
            {
                if (frame > pending.Frame && sight(kind) == PopupSight.Full)
                {
                    return kind;
                }
            }

            return null;
        }

        private CloseStep Send(PopupKind kind, int frame, double now)
        {
            // For example, recorded on frame 40 and sent on frame 43 gives 3.
            var heldFrames = frame - _pending[kind].Frame;
            _pending.Remove(kind);
            _settling = new Sent(kind, frame, now, 1, WasSeenDown: false);
            return new CloseStep.Close(kind, heldFrames);
        }

        private CloseStep? Watch(Sent settling, int frame, double now, PopupSight seen)
        {
            // The descent is remembered rather than waited on: a popup that still shows a later frame can be the next one
            // already open rather than the one closed, and kinds are only the newest, so a card open behind a stand is the
            // same kind as the stand that just closed.
            settling = seen == PopupSight.Full ? settling : settling with { WasSeenDown = true };
            // The popup state is read on every frame in between, so a descent seen on any frame
            // before the answer is kept.
            var hasSettled = frame - settling.Frame >= SettleFrames && now - settling.Since >= SettleSeconds;
            _settling = settling;
            return hasSettled ? Answer(settling, frame, now, seen) : null;
        }

        private CloseStep Answer(Sent settled, int frame, double now, PopupSight seen)
        {
            _settling = null;
            _lastClosed = settled.Kind;
            _lastBusy = now;
            // The kind was tapped again while its close settled. The new record stays pending, so
            // FirstUp will close it next.
            if (_pending.ContainsKey(settled.Kind))
            {
                return new CloseStep.Settled(settled.Kind, AfterClose.OpenedAgainToClose);
            }

            // The popup went down at some point. If it is Down now, it stayed closed; otherwise
            // something of that kind showed again.
            if (settled.WasSeenDown)
            {
                return new CloseStep.Settled(
                    settled.Kind,
                    seen == PopupSight.Down ? AfterClose.Gone : AfterClose.LeftToTheGame);
            }

            // The close landed without the descent being seen. A close counts only when the popup goes down, so after
            // the last allowed close the popup is given up on as left visible instead of being closed forever.
            if (settled.Closes >= MostCloses)
            {
                return new CloseStep.LeftVisible(settled.Kind);
            }

            // The retry restarts the settle count from this frame and forgets any earlier
            // sighting.
            _settling = new Sent(settled.Kind, frame, now, settled.Closes + 1, WasSeenDown: false);
            return new CloseStep.CloseAgain(settled.Kind, settled.Closes + 1);
        }

        // Once nothing the taps could be for is still up and nothing new is still coming up, everything has been answered;
        // until then this keeps starting over, because a close's answer - and so a new close record - is a few frames
        // away, and finishing a tap on the gap between the close and it would move the next press to the card's panel.
        private CloseStep? Quiet(double now)
        {
            // Anything waiting or in flight pushes the quiet window forward.
            if (_settling is not null || _pending.Count > 0)
            {
                _lastBusy = now;
                return null;
            }

            // For example, with the last answer at 3.0s and nothing pending since, Quiet fires on
            // the first Due at 3.75s or later.
            if (_lastClosed is not { } kind || now - _lastBusy < QuietSeconds)
            {
                return null;
            }

            // Clearing the kind means each quiet is reported once, after which Due returns early
            // again.
            _lastClosed = null;
            return new CloseStep.Quiet(kind);
        }

        private readonly record struct Pending(int Frame, double Since);

        private readonly record struct Sent(PopupKind Kind, int Frame, double Since, int Closes, bool WasSeenDown);
    }

    /// <summary>
    /// Whether the game's own toast for a notice is still shown.
    /// </summary>
    public static class NoticeRoute
    {
        /// <summary>
        /// Whether the game's copy of the notice shows. Under Replace the notice is raised here instead when it can be;
        /// otherwise, unless the game handles it alone, the notice is kept here as well.
        /// </summary>
        public static bool IsGameShowing(GameToastHandling handling, Note note, Reopen reopen, INoticeOut notices)
        {
            // Under Leave the game shows the notice alone, and neither Raise nor Keep is called.
            if (handling == GameToastHandling.Leave)
            {
                return true;
            }

            // Under Replace, a failed Raise falls through to Keep and the game copy still shows.
            if (handling == GameToastHandling.Replace && notices.Raise(note, reopen))
            {
                return false;
            }

            notices.Keep(note, reopen);
            return true;
        }
    }

    /// <summary>
    /// Whether the game's item popup is one of its full presentations.
    /// </summary>
    public static class ItemPopup
    {
        public static bool IsFull(string presentation)
            => !string.IsNullOrEmpty(presentation) && presentation is "modal" or "newDish";
    }

    /// <summary>
    /// What a press on a history row does first: reopen the popup the shout came from, or bring the catalogue up so the
    /// entry can be read back.
    /// </summary>
    /// <remarks>
    /// A reopen target comes first; otherwise a row with a toast id and a toast action brings its toast up, and any other
    /// row does nothing.
    /// </remarks>
    public abstract record RowClick
    {
        /// <summary>
        /// The private constructor means the three nested records are the only kinds of RowClick.
        /// </summary>
        private RowClick()
        {
        }

        public static RowClick For(HistoryEntry? entry)
        {
            var reopen = entry?.Reopen;
            if (reopen is not null)
            {
                return new Popup(reopen);
            }

            // A ToastId of 0 counts as no toast.
            if (entry is null || entry.ToastId == 0 || !entry.HasToastAction)
            {
                return new Nothing();
            }

            return new Toast(entry.ToastId);
        }

        public sealed record Popup(Reopen Reopen) : RowClick;

        public sealed record Toast(long ToastId) : RowClick;

        public sealed record Nothing : RowClick;
    }
}
