namespace Notifications.Core;

/// <summary>
/// What the toast bridge does with one game `PopText` message or unlock line, worked out from the
/// group switch, the keep-look option, and whether game toasts are being replaced at all.
/// </summary>
public static class Handling
{
    /// <summary>
    /// The group switch off leaves the game alone. Keeping the game's look, or toasts not being
    /// shown, puts the line in the phone record and lets the game show it; otherwise it is replaced.
    /// </summary>
    public static GameToastHandling GameToast(bool isGroupOn, bool isKeepingGameLook, bool areToastsShown)
        => !isGroupOn ? GameToastHandling.Leave
         : isKeepingGameLook || !areToastsShown ? GameToastHandling.HistoryOnly
         : GameToastHandling.Replace;

    /// <summary>
    /// The rule for a popup while its category's switch is on: when toasts are off the popup shows
    /// as it always did and the phone gets a record, when on it becomes a toast.
    /// </summary>
    public static GameToastHandling Popup(bool isSwitchOn, bool areToastsShown)
        => !isSwitchOn ? GameToastHandling.Leave
         : !areToastsShown ? GameToastHandling.HistoryOnly
         : GameToastHandling.Replace;
}
