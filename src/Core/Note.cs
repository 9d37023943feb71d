/*
 * The small value types the notice flow passes around: the note itself, its kind, an item stack,
 * the game's time stamp and the popup kinds with how a popup looks and ends after its close.
 */
namespace Notifications.Core
{
    /// <summary>One notice as a toast or a history row shows it.</summary>
    public sealed record Note(string Source, string Title, string? Body, NoteKind Kind);

    public enum NoteKind { Info, Success, Warning, Error }

    /// <summary>One item of a grant: the game's item id and how many.</summary>
    public readonly record struct ItemStack(int ConfigId, int Count);

    /// <summary>The in-game day and the hour on the 24-hour clock.</summary>
    public readonly record struct GameStamp(int Day, int Hour);

    public enum PopupKind { Wish, Items, Wave, Skill }

    /// <summary>How a popup's window looks this frame.</summary>
    public enum PopupSight { Down, Summary, Full }

    /// <summary>What became of a popup once its close was answered.</summary>
    public enum AfterClose { Gone, OpenedAgainToClose, LeftToTheGame }

    /// <summary>Whether the game shows a notice alone, shows it and the history keeps it, or a toast replaces it.</summary>
    public enum GameToastHandling { Leave, HistoryOnly, Replace }

    /// <summary>What the phone sync does this turn.</summary>
    public enum PhoneStep { Wait, Install, Update, Probe }

    /// <summary>Where notices leave the flow: raised as a toast, or kept in the history alone.</summary>
    public interface INoticeOut
    {
        /// <summary>True when a toast was raised.</summary>
        bool Raise(Note note, Reopen reopen);

        void Keep(Note note, Reopen reopen);
    }

    /// <summary>The game's words a note is written in.</summary>
    public interface IGameWords
    {
        bool IsChinese { get; }

        string? Constant(string id);

        string? ItemName(int configId);
    }

    /// <summary>The game's words and pictures the phone page shows.</summary>
    public interface IViewWords : IGameWords
    {
        string? ItemIcon(int configId);

        string? BuffName(int buffId);
    }

    /// <summary>Tells the log lines that say a hook is missing.</summary>
    public static class HookFailure
    {
        public static bool Is(string message) => message.StartsWith("could not hook ", StringComparison.Ordinal);
    }
}
