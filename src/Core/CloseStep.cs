using System;

namespace Notifications.Core;

/// <summary>
///     One outcome of a toast's closing of its popup, each able to describe itself as one diagnostics line.
/// </summary>
public abstract record CloseStep(PopupKind Kind)
{
    /// <summary> The popup was closed by the game's close action after some frames. </summary>
    public sealed record Close(PopupKind Kind, int FramesWaited) : CloseStep(Kind)
    {
        /// <summary> The whole step as one diagnostics line. </summary>
        public string Line
            => $"{PopupKinds.Name(Kind)}: toast shown, popup closed by the game's close action after {FramesWaited} frame(s)";
    }

    /// <summary> The popup was never seen gone, so the close was sent again. </summary>
    public sealed record CloseAgain(PopupKind Kind, int Closes) : CloseStep(Kind)
    {
        /// <summary> The whole step as one diagnostics line. </summary>
        public string Line
            => $"{PopupKinds.Name(Kind)}: never seen gone after its close, so the game's close action was sent again (close {Closes} of {PendingCloses.MostCloses})";
    }

    /// <summary> The popup's state after its close, as told by <see cref="After" />. </summary>
    public sealed record Settled(PopupKind Kind, AfterClose After) : CloseStep(Kind)
    {
        /// <summary> The whole step as one diagnostics line. </summary>
        public string Line
            => After switch
            {
                AfterClose.Gone =>
                    $"{PopupKinds.Name(Kind)}: gone after its close",
                AfterClose.OpenedAgainToClose =>
                    $"{PopupKinds.Name(Kind)}: the game opened it again with a toast after its close; that open gets its own close",
                AfterClose.LeftToTheGame =>
                    $"{PopupKinds.Name(Kind)}: gone after its close, and its window is up again with something the mod leaves to the game",
                _ => throw new ArgumentOutOfRangeException(nameof(After), After, null)
            };
    }

    /// <summary> The window is still up after the closes, so the player closes it. </summary>
    public sealed record LeftVisible(PopupKind Kind) : CloseStep(Kind)
    {
        /// <summary> The whole step as one diagnostics line. </summary>
        public string Line
            => $"{PopupKinds.Name(Kind)}: still up after {PendingCloses.MostCloses} closes; left visible for the player to close";
    }

    /// <summary> The popup was never seen open within the search window. </summary>
    public sealed record GiveUp(PopupKind Kind) : CloseStep(Kind)
    {
        /// <summary> The whole step as one diagnostics line. </summary>
        public string Line
            => $"{PopupKinds.Name(Kind)}: toast shown, but the popup was not seen open within {PendingCloses.GiveUpSeconds} seconds; nothing was closed";
    }

    /// <summary> Nothing is left to close after the last close. </summary>
    public sealed record Quiet(PopupKind Kind) : CloseStep(Kind)
    {
        /// <summary> The whole step as one diagnostics line. </summary>
        public string Line
            => $"{PendingCloses.QuietSeconds * 1000} ms after the last close ({PopupKinds.Name(Kind)}), nothing is left to close";
    }
}
