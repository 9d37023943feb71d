/*
 * Stand-in for the game: only the GameCore.HotUpdate members the plug-in reads, patches or sends,
 * with a few rows of config in both readings, plus what the host does as the game would (load a
 * save, leave to the main menu, set the language, send a drone, schedule a basket return). Every
 * open, close, short text and unlock prints one line of what the game did. The patched methods
 * keep the game's parameter names and are never inlined.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime.InteropTypes;
using Pairs = Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.KeyValuePair<int, int>>;

namespace GameCore.HotUpdate
{
    /// <summary>Every singleton made, so a new game starts with only those the game makes as it boots.</summary>
    public static class Singletons
    {
        internal static readonly List<Action> Resets = [];

        public static void Boot()
        {
            foreach (var reset in Resets) reset();
            Resets.Clear();
            _ = (ConfigManager.Instance, SettingManager.Instance, GameSaveManager.Instance, ReduxUISystem.Instance);
        }

        internal static void Say(string line) => Console.WriteLine("[game] " + line);
    }

    public class BaseSingleton<T> : Il2CppObjectBase where T : BaseSingleton<T>, new()
    {
        private static T _instance;

        public static bool IsInstanceCreated => _instance is not null;

        public static T Instance
        {
            get
            {
                if (_instance is null)
                {
                    _instance = new T();
                    Singletons.Resets.Add(() => _instance = null);
                }
                return _instance;
            }
        }

        public static void DestroyInstance() => _instance = null;
    }

    public sealed class GameSave
    {
        public string FileName;
    }

    public sealed class GameSaveManager : BaseSingleton<GameSaveManager>
    {
        public GameSave gameSave;

        /// <summary>Loads a save: a run starts with its world, and the main screen comes up.</summary>
        public void Load(string fileName)
        {
            LeaveToMenu();
            gameSave = new GameSave { FileName = fileName };
            _ = BattleLogicWorld.Instance;
            ReduxUISystem.Instance.Open(typeof(WebUI_CoreUI1), null);
            Singletons.Say("save loaded: " + fileName);
        }

        /// <summary>Leaves to the main menu: the run ends and every window closes.</summary>
        public void LeaveToMenu()
        {
            if (gameSave is null) return;
            Singletons.Say("left " + gameSave.FileName + " for the main menu");
            gameSave = null;
            BattleLogicWorld.DestroyInstance();
            ReduxUISystem.Instance.CloseAll();
        }
    }

    public sealed class SettingManager : BaseSingleton<SettingManager>
    {
        public bool Chinese;

        public bool IsChinese() => Chinese;
    }

    public sealed class Config_Item
    {
        public string ItemName, ItemName_Local, WebIcon, Icon;
    }

    public sealed class Config_Buff
    {
        public string Name, Name_Local;
    }

    public sealed class Config_PlayerSelect
    {
        public string Name, Name_Local;
    }

    public sealed class Config_SystemLock
    {
        public string SysName, SysName_Local, Tips, Tips_Local;
    }

    public sealed class ConfigManager : BaseSingleton<ConfigManager>
    {
        /// <summary>The localized texts: key, English, Chinese.</summary>
        private static readonly Dictionary<string, (string English, string Chinese)> Texts = new()
        {
            ["Item_101"] = ("Canned beans", "豆子罐头"),
            ["Item_205"] = ("Bandage", "绷带"),
            ["Item_310"] = ("Scrap metal", "废金属"),
            ["Item_412"] = ("Pumpkin soup", "南瓜汤"),
            ["Buff_3001"] = ("Well fed", "饱腹"),
            ["Player_7"] = ("The doctor", "医生"),
            ["Sys_12"] = ("Drone hub", "无人机站"),
            ["Sys_12_Tips"] = ("Send drones out to trade", "派无人机外出交易"),
        };

        private static readonly Dictionary<int, Config_Item> Items = new()
        {
            [101] = new() { ItemName = "Item_101", ItemName_Local = "Canned beans", WebIcon = "icon_item_101", Icon = "Item_101" },
            [205] = new() { ItemName = "Item_205", ItemName_Local = "Bandage", WebIcon = "", Icon = "Item_205" },
            [310] = new() { ItemName = "Item_310", ItemName_Local = "Scrap metal", WebIcon = "icon_item_310", Icon = "Item_310" },
            [412] = new() { ItemName = "Item_412", ItemName_Local = "Pumpkin soup", WebIcon = "icon_item_412", Icon = "Item_412" },
        };

        public Config_Item Get_Config_Item(int id) => Items.GetValueOrDefault(id);

        public Config_Buff Get_Config_Buff(int id) => id == 3001 ? new() { Name = "Buff_3001", Name_Local = "Well fed" } : null;

        public Config_PlayerSelect Get_Config_PlayerSelect(int id) => id == 7 ? new() { Name = "Player_7", Name_Local = "The doctor" } : null;

        public Config_SystemLock Get_Config_SystemLock(int id) =>
            id == 12 ? new() { SysName = "Sys_12", SysName_Local = "Drone hub", Tips = "Sys_12_Tips", Tips_Local = "Send drones out to trade" } : null;

        /// <summary>The text in the current language; a key the table lacks comes back unchanged.</summary>
        public string GetLocalTxt(string key) =>
            Texts.TryGetValue(key, out var text) ? (SettingManager.Instance.IsChinese() ? text.Chinese : text.English) : key;
    }

    public static class ConstantTextTools
    {
        private static readonly Dictionary<string, (string English, string Chinese)> Constants = new()
        {
            ["WishText3"] = ("Finally had the {0} you longed for", "终于吃到了盼望已久的【{0}】"),
            ["WishPool_FinishedText"] = ("Finally did what you always wanted to do.", "终于做了一直想做的事。"),
            ["SR_UI_WishFinished_0"] = ("Faith +{0}", "信念点+{0}"),
            ["SR_Web_WishFinished_0"] = ("Wish fulfilled", "愿望达成"),
            ["SR_Web_WishFinished_2"] = ("Survival points", "生存点"),
            ["SR_RewardList_NewDishTitle"] = ("First time cooked", "初次烹成"),
            ["SR_RewardList_BumperTitle"] = ("Bumper harvest x{0}", "丰收 x{0}"),
            ["UI_AddItemPop_0"] = ("Items received", "获得物品"),
            ["SR_Web_TowerWaveReport_0"] = ("Wave {0} repelled", "第{0}波已击退"),
            ["SR_Web_TowerWaveReport_2"] = ("Kills", "击杀"),
            ["SR_Web_TowerWaveReport_3"] = ("Device wear", "装置损耗"),
            ["SR_Web_TowerWaveReport_4"] = ("Door and window wear", "门窗损耗"),
            ["SR_Web_TowerWaveReport_5"] = ("Supplies", "补给"),
            ["SR_Web_SkillLevelUpPopup_0"] = ("Skill up", "熟练度提升"),
            ["SR_Web_CoreUI_SystemUnlockCap"] = ("System unlocked", "系统解锁"),
            ["SR_Web_CoreUI1_83"] = ("New survivor unlocked", "新幸存者已解锁"),
            ["SR_Web_CoreUI1_84"] = ("Choose them from the main menu when you pick a survivor", "可在主菜单「选择幸存者」中开启"),
            ["SR_Web_DroneHub_UnloadDesc"] = ("The drone is back. Unloaded:", "无人机回来了，卸下："),
        };

        public static string ToConstantTextOrEmpty(string id) =>
            Constants.TryGetValue(id, out var text) ? (SettingManager.Instance.IsChinese() ? text.Chinese : text.English) : "";
    }

    public enum EnumNotify_Lifecycle { Wolfe_WaveReport_Close }

    public static class EventDispatcherTools
    {
        public static void NotifyGlobal(EnumNotify_Lifecycle notify) => Singletons.Say("notice sent: " + notify);
    }

    public enum ProficiencyType { None, Cooking }

    public sealed class ProficiencyLevelUpInfo
    {
        public ProficiencyType SystemType;
        public int OldLevel, NewLevel, CurrentExp, NextLevelExp, MaxLevel;
        public string SystemName, UnlockedAbility;
    }
}

namespace GameCore.HotUpdate.Battle.Logic
{
    /// <summary>Exists only while a run is loaded.</summary>
    public sealed class BattleLogicWorld : BaseSingleton<BattleLogicWorld>
    {
        public AgentManager _AgentManager = new();
        public GameTimeManager _GameTimeManager = new();
        public StrangerTradeActiveManager _StrangerTradeActiveManager = new();
        public NeighborBasketReturnManager _NeighborBasketReturnManager = new();
    }

    public sealed class AgentManager
    {
        private readonly object _leader = new();

        public object GetLeadingRole() => _leader;
    }

    public sealed class GameTimeManager
    {
        public int Day = 1, Hour = 8;

        public int GetDay() => Day;

        public int GetHour24() => Hour;
    }

    public sealed class DroneTripComponent
    {
        public bool ReturnSettled, IsCharity, Busy = true;
        public string CargoJson;

        public bool IsBusy() => Busy;
    }

    public sealed class StrangerTradeActiveManager : Il2CppObjectBase
    {
        public bool IsLocked;

        /// <summary>How many more items the storage takes; cargo past it stays in the drone.</summary>
        public int StorageRoom = 999;

        /// <summary>Puts a returned drone's cargo away and shows what was unloaded; cargo that does not fit stays in the drone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SettleDroneReturn(DroneTripComponent trip)
        {
            if (IsLocked || trip.ReturnSettled || !trip.IsBusy()) return;
            var cargo = JsonDocument.Parse(trip.CargoJson).RootElement.EnumerateObject().Select(row => (Id: int.Parse(row.Name), Count: row.Value.GetInt32())).ToList();
            if (cargo.Sum(row => row.Count) > StorageRoom)
            {
                Singletons.Say("the drone's cargo does not fit in storage; it stays in the drone");
                return;
            }
            StorageRoom -= cargo.Sum(row => row.Count);
            trip.ReturnSettled = true;
            trip.Busy = false;
            Singletons.Say("drone unloaded: " + trip.CargoJson);
            var list = new Pairs();
            foreach (var (id, count) in cargo) list.Add(new(id, count));
            Ac_RewardList_OpenAddItem.SendAction(list, null, 0, 0, "modal", ConstantTextTools.ToConstantTextOrEmpty("SR_Web_DroneHub_UnloadDesc"));
        }
    }

    public sealed class NeighborBasketReturnManager : Il2CppObjectBase
    {
        /// <summary>The day each pending return is due.</summary>
        public List<int> pendingReturns = [];

        /// <summary>Hands back the returns that are due.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SettleReturn()
        {
            var due = pendingReturns.RemoveAll(day => day <= BattleLogicWorld.Instance._GameTimeManager.GetDay());
            Singletons.Say($"basket returns settled: {due} came back, {pendingReturns.Count} pending");
        }
    }
}

namespace GameCore.HotUpdate.ReduxUI
{
    public sealed class WebUI_WishFinished;
    public sealed class WebUI_RewardList;
    public sealed class WebUI_TowerWaveReport;
    public sealed class WebUI_SkillLevelUpPopup;
    public sealed class WebUI_CoreUI1;

    public sealed class ReduxProperty<T>(T value)
    {
        public T Value { get; } = value;
    }

    public sealed class State_Web_RewardList(string presentation) : Il2CppObjectBase
    {
        public ReduxProperty<string> Presentation { get; } = new(presentation);
    }

    public sealed class WebUILayer
    {
        public Vuplex.WebView.CanvasWebViewPrefab canvasWebViewPrefab = new();
    }

    public sealed class ReduxUISystem : BaseSingleton<ReduxUISystem>
    {
        private readonly List<(Type Window, Il2CppObjectBase State)> _open = [];
        private readonly WebUILayer _webUILayer = new();
        public LogicAdapter _logicAdapter = new();

        public bool IsUIActive(Il2CppSystem.Type type) => _open.Any(window => window.Window == type.Managed);

        public Il2CppObjectBase GetStateByUI(Il2CppSystem.Type type) => _open.FindLast(window => window.Window == type.Managed).State;

        public bool HasModalUIOpenExcept(Il2CppSystem.Type except) =>
            _open.Any(window => window.Window != typeof(WebUI_CoreUI1) && window.Window != except?.Managed);

        public void GetOpenUITypeNames(Il2CppSystem.Collections.Generic.List<string> names)
        {
            foreach (var (window, _) in _open) names.Add(window.Name);
        }

        public WebUILayer GetWebUILayer() => _webUILayer;

        internal void Open(Type window, Il2CppObjectBase state)
        {
            _open.RemoveAll(open => open.Window == window);
            _open.Add((window, state));
        }

        internal void Close(Type window) => _open.RemoveAll(open => open.Window == window);

        internal void CloseAll() => _open.Clear();
    }

    public static class Ac_WishFinished_WebOpen
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendAction(int ItemConfigId, int FaithValue, int SurvivalValue, int BuffId, int WishPoolId)
        {
            ReduxUISystem.Instance.Open(typeof(WebUI_WishFinished), null);
            Singletons.Say($"wish popup opened: item {ItemConfigId}, faith {FaithValue}, survival {SurvivalValue}, buff {BuffId}, pool {WishPoolId}");
        }
    }

    public static class Ac_WishFinished_WebClose
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendAction()
        {
            ReduxUISystem.Instance.Close(typeof(WebUI_WishFinished));
            Singletons.Say("wish popup closed");
        }
    }

    public static class Ac_RewardList_OpenAddItem
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendAction(Pairs ItemGetList, Il2CppSystem.Collections.Generic.List<int> ItemKinds, int BumperCount, int SuperCount, string Presentation, string Desc)
        {
            ReduxUISystem.Instance.Open(typeof(WebUI_RewardList), new State_Web_RewardList(Presentation));
            var items = Enumerable.Range(0, ItemGetList?.Count ?? 0).Select(index => ItemGetList[index]).Select(pair => $"{pair.Key} x{pair.Value}");
            Singletons.Say($"received-items popup opened ({Presentation}, bumper {BumperCount}, super {SuperCount}): {Desc} {string.Join(", ", items)}");
        }
    }

    public static class Ac_RewardList_CloseUI
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendAction()
        {
            ReduxUISystem.Instance.Close(typeof(WebUI_RewardList));
            Singletons.Say("received-items popup closed");
        }
    }

    public static class Ac_TowerWaveReport_WebClose
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendAction()
        {
            ReduxUISystem.Instance.Close(typeof(WebUI_TowerWaveReport));
            Singletons.Say("wave report closed");
        }
    }

    public static class Ac_SkillLevelUpPopup_Close
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendAction()
        {
            ReduxUISystem.Instance.Close(typeof(WebUI_SkillLevelUpPopup));
            Singletons.Say("skill level-up popup closed");
        }
    }

    public static class Ac_PopText_AddPopText
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendAction(string Text) => Singletons.Say("short text drawn: " + Text);
    }

    public sealed class LogicAdapter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTowerWaveReportReady(int waveIndex, int killCount, int deviceDamage, int structureDamage, string rewardText)
        {
            ReduxUISystem.Instance.Open(typeof(WebUI_TowerWaveReport), null);
            Singletons.Say($"wave report opened: wave {waveIndex}, kills {killCount}, wear {deviceDamage}/{structureDamage}, {rewardText}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSkillLevelUpPopupOpen(ProficiencyLevelUpInfo info)
        {
            ReduxUISystem.Instance.Open(typeof(WebUI_SkillLevelUpPopup), null);
            Singletons.Say($"skill level-up popup opened: {info.SystemName} Lv.{info.NewLevel}, {info.UnlockedAbility}");
        }

        /// <summary>The game draws a system unlock with a short text of its own.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSystemUnlockToast(int funcSwitchId)
        {
            Singletons.Say("system unlock drawn: " + funcSwitchId);
            Ac_PopText_AddPopText.SendAction(ConfigManager.Instance.GetLocalTxt($"Sys_{funcSwitchId}"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCharacterUnlockToast(int playerSelectId) => Singletons.Say("survivor unlock drawn: " + playerSelectId);
    }
}
