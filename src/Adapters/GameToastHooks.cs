/*
 * Prefix hooks on the game's short-text and unlock toasts let the desk decide, per switch, whether
 * the game still draws its own toast, while the desk builds our note lazily through a callback.
 * Unlock prefixes count the toast as showing and the shared postfix uncounts it. Short texts the
 * game sends during an unlock call therefore stay with the game.
 */
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Notifications.Core;

namespace Notifications.Adapters;

/// <summary>
/// The game's own toasts become our toasts on request: the short texts and the
/// "system" and "survivor" unlocks.
/// </summary>
internal static class GameToastHooks
{
    private static NoticeDesk? _desk;

    /// <summary>Unlock toasts currently being shown by the game.</summary>
    private static int _unlocksShowing;

    private static SwitchedHook? _popText;
    private static SwitchedHook? _systemUnlock;
    private static SwitchedHook? _characterUnlock;

    /// <summary>
    /// The short-text hook has no postfix; both unlock hooks share AfterUnlock to undo their count.
    /// </summary>
    public static void Apply(Harmony harmony, NoticeDesk desk, Action<string> log)
    {
        _desk = desk;

        _popText = new SwitchedHook(() => HookPatch.Apply(harmony,
            AccessTools.Method(typeof(Ac_PopText_AddPopText), nameof(Ac_PopText_AddPopText.SendAction)),
            typeof(GameToastHooks), nameof(BeforePopText), null,
            on: "the game's short texts go to toasts and the history",
            off: "they stay as the game draws them and are not in the history",
            log));

        _systemUnlock = new SwitchedHook(() => HookPatch.Apply(harmony,
            AccessTools.Method(typeof(LogicAdapter), nameof(LogicAdapter.OnSystemUnlockToast)),
            typeof(GameToastHooks), nameof(BeforeSystemUnlock), nameof(AfterUnlock),
            on: "system unlocks go to toasts and the history",
            off: "they stay as the game draws them and are not in the history",
            log));

        _characterUnlock = new SwitchedHook(() => HookPatch.Apply(harmony,
            AccessTools.Method(typeof(LogicAdapter), nameof(LogicAdapter.OnCharacterUnlockToast)),
            typeof(GameToastHooks), nameof(BeforeCharacterUnlock), nameof(AfterUnlock),
            on: "survivor unlocks go to toasts and the history",
            off: "they stay as the game draws them and are not in the history",
            log));
    }

    public static void Use(Switches switches)
    {
        _popText?.Use(switches.PopText);
        _systemUnlock?.Use(switches.SystemUnlock);
        _characterUnlock?.Use(switches.CharacterUnlock);
    }

    private static bool BeforePopText(string Text)
    {
        // A short text sent while an unlock toast is being shown belongs to that toast.
        if (_unlocksShowing > 0) return true;
        // Without a desk, returning true lets the game's method run unchanged.
        if (_desk is not { } desk) return true;
        // The note factory returns null when NoteTexts yields no note; the null second element
        // means there is no popup to reopen.
        return desk.IsGameShowing("short text",
            desk.ForGameToast(desk.Switches.PopText),
            () => NoteTexts.PopText(GameState.IsChinese(), Text) is { } note ? (note, null) : null);
    }

    private static bool BeforeSystemUnlock(int funcSwitchId, out bool __state)
    {
        // Cleared first so an early return never makes the postfix lower the count.
        __state = false;
        if (_desk is not { } desk) return true;
        GameToastHandling handling = desk.ForGameToast(desk.Switches.SystemUnlock);

        bool gameShowing = desk.IsGameShowing("system unlock", handling, () =>
        {
            var words = new GameWords();
            var (name, feature) = words.SystemLock(funcSwitchId);
            return (NoteTexts.SystemUnlock(words, name, feature), null);
        });
        // The game's unlock method runs only when IsGameShowing says its toast is still shown.
        return Showing(handling, gameShowing, out __state);
    }

    private static bool BeforeCharacterUnlock(int playerSelectId, out bool __state)
    {
        __state = false;

        if (_desk is not { } desk) return true;
        // Away from the main screen, the survivor unlock is left to the game and not counted.
        if (!IsMainScreenUp(desk)) return true;

        GameToastHandling handling = desk.ForGameToast(desk.Switches.CharacterUnlock);

        bool gameShowing = desk.IsGameShowing("survivor unlock", handling, () =>
        {
            var words = new GameWords();
            return (NoteTexts.CharacterUnlock(words, words.SurvivorName(playerSelectId)), null);
        });

        return Showing(handling, gameShowing, out __state);
    }

    private static bool IsMainScreenUp(NoticeDesk desk)
    {
        try
        {
            // The main screen counts as up when the WebUI_CoreUI1 panel is active; any failure is
            // logged and reads as not up.
            return GameSingleton.Existing<ReduxUISystem>()?.IsUIActive(Il2CppType.Of<WebUI_CoreUI1>()) ?? false;
        }
        catch (Exception e)
        {
            desk.Fail("checking the main screen for a survivor unlock", e);
            return false;
        }
    }

    private static void AfterUnlock(bool __state)
    {
        // Only a prefix that counted lowers the count, which keeps it above zero only while a
        // counted unlock call runs.
        if (__state) _unlocksShowing--;
    }

    /// <summary>Passes on whether the game shows its toast, counting it as an unlock on screen unless handling leaves it to the game.</summary>
    private static bool Showing(GameToastHandling handling, bool isGameShowing, out bool isCounted)
    {
        isCounted = isGameShowing && handling != GameToastHandling.Leave;
        if (isCounted) _unlocksShowing++;
        return isGameShowing;
    }
}
