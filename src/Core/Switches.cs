/*
 * Holds which popups and game toasts the user wants turned into toasts, plus the basket-return
 * switch, and renders the choices as one summary line.
 */
namespace Notifications.Core;

public sealed record Switches(
    bool WishFulfilled,
    bool ItemsReceived,
    bool WaveReport,
    bool SkillLevelUp,
    bool DroneDelivery,
    bool PopText,
    bool SystemUnlock,
    bool CharacterUnlock,
    bool KeepGameToastLook,
    bool BasketBack)
{
    /// <summary>
    /// Builds two groups and joins them; for example, only WishFulfilled and PopText with
    /// KeepGameToastLook gives "popups as toasts: wish; game toasts: short texts (kept in the
    /// game's look)".
    /// </summary>
    public string Describe()
    {
        var popups = new List<string>();
        if (WishFulfilled) popups.Add("wish");
        if (ItemsReceived) popups.Add("items");
        if (WaveReport) popups.Add("wave report");
        if (SkillLevelUp) popups.Add("skill up");
        if (DroneDelivery) popups.Add("drone delivery");

        string popupPart = popups.Count == 0
            ? "no popups"
            : "popups as toasts: " + string.Join(", ", popups);

        // The same list is reused for the game-toast group.
        popups.Clear();
        if (PopText) popups.Add("short texts");
        if (SystemUnlock) popups.Add("system unlocks");
        if (CharacterUnlock) popups.Add("survivor unlocks");

        string gameToasts = popups.Count == 0
            ? "no game toasts"
            : "game toasts: " + string.Join(", ", popups) + (KeepGameToastLook ? " (kept in the game's look)" : "");

        return $"{popupPart}; {gameToasts}" + (BasketBack ? "; basket returns" : "");
    }
}
