/*
 * Reads the live run's state for the desk through singletons that already exist. Every reader
 * turns a missing singleton or an exception into a neutral answer: false or null.
 */
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using Notifications.Core;

namespace Notifications.Adapters;

/// <summary>What the desk needs to know about the live run.</summary>
internal static class GameState
{
    public static bool IsInGame()
    {
        try
        {
            // A run counts as in game once the agent manager has a leading role.
            return GameSingleton.Existing<BattleLogicWorld>()?._AgentManager?.GetLeadingRole() is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The loaded save's file name, or null when there is none.</summary>
    public static string? SaveKey()
    {
        try
        {
            string? name = GameSingleton.Existing<GameSaveManager>()?.gameSave?.FileName;
            // An empty file name is reported as null, like a missing save.
            return string.IsNullOrEmpty(name) ? null : name;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static GameStamp? Stamp()
    {
        try
        {
            var time = GameSingleton.Existing<BattleLogicWorld>()?._GameTimeManager;
            // The stamp holds the day and the 24-hour clock hour from the game time manager.
            return time is null ? null : new GameStamp(time.GetDay(), time.GetHour24());
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static bool IsChinese()
    {
        try
        {
            return GameSingleton.Existing<SettingManager>()?.IsChinese() ?? false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Whether this is the trade manager held by the live run.</summary>
    public static bool IsLive(StrangerTradeActiveManager trade) =>
        GameSingleton.Existing<BattleLogicWorld>()?._StrangerTradeActiveManager?.Pointer == trade.Pointer;
}
