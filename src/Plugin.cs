/*
 * Reads ten on/off switches from the config, builds the shared services once and hooks the game,
 * then keeps every hook on the latest switches. The ledger is built before the bridge, desk and
 * phone that all take it. Toasts raised through the toolkit reach the bridge, and each hook class
 * is applied with one Harmony instance. A live-settings watch re-reads the same entries and hands
 * one fresh Switches value to the desk and the four hook classes. The ticker's static fields are
 * filled before AddComponent, so the component starts with them set.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Notifications.Adapters;
using Notifications.Core;

namespace Notifications;

/// <summary>
/// Binds the switches, builds the ledger, toast bridge, popup closer and notice desk, patches the
/// game and keeps the switches live while the game runs.
/// </summary>
[BepInPlugin(Guid, "Notifications", Version)]
[BepInDependency("com.dev.survivallog.exiledtoolkit", ">=0.7.0")]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Serves both as the BepInEx plugin id and as the Harmony instance id, so the patches are
    /// grouped under the plugin's own id.
    /// </summary>
    const string Guid = "com.dev.survivallog.notifications";
    const string Version = "0.4.5";

    /// <summary>How long quitting waits for the record to reach its file.</summary>
    static readonly TimeSpan QuitWait = TimeSpan.FromSeconds(2);

    public override void Load()
    {
        // The bound entries are kept, not just their values, so the watch below can re-read them
        // by the same positions.
        var entries = BindSwitches();
        var switches = Read(entries);
        // Messages go through Write; the closer also gets WriteFileOnly, a second output for its
        // own use.
        var log = new NoteLog(Log, Path.Combine(Paths.BepInExRootPath, "notifications.log"));
        var files = new HistoryFiles(Path.Combine(Paths.ConfigPath, "notifications"));
        // One ledger is shared by the bridge, the desk and the ticker, so a toast and a local
        // surfacing land in the same record.
        var ledger = new Ledger(files, log.Write);
        var bridge = new ToastBridge(ledger, log.Write);
        var closer = new PopupCloser(log.Write, log.WriteFileOnly);
        var desk = new NoticeDesk(switches, ledger, bridge, closer, log.Write);
        var harmony = new Harmony(Guid);
        log.Write($"===== Notifications {Version} started");

        // Every toast the toolkit raises, from this mod or not, passes to the bridge, which holds
        // the ledger.
        ExiledToolkit.Toasts.Raised += bridge.OnRaised;
        PageMessages.Apply(harmony, log.Write);
        PopupHooks.Apply(harmony, desk, log.Write);
        DroneHooks.Apply(harmony, desk, log.Write);
        BasketHooks.Apply(harmony, desk, log.Write);
        GameToastHooks.Apply(harmony, desk, log.Write);
        PopupHooks.Use(switches);
        DroneHooks.Use(switches);
        BasketHooks.Use(switches);
        GameToastHooks.Use(switches);

        // On a settings change all ten entries are read again and the same Switches value goes to
        // every consumer, so none of them works from an older set than the rest.
        ExiledToolkit.LiveSettings.Watch(() =>
        {
            var current = Read(entries);
            desk.UseSwitches(current);
            PopupHooks.Use(current);
            DroneHooks.Use(current);
            BasketHooks.Use(current);
            GameToastHooks.Use(current);
            log.Write(current.Describe());
        }, entries);

        // These are static, so they are set before the component is added and its first update
        // sees them.
        NoteTicker.Log = log.Write;
        NoteTicker.Ledger = ledger;
        NoteTicker.Phone = new PhoneApp(ledger, desk, log.Write);
        NoteTicker.Closer = closer;
        // Quitting waits on the history files for at most QuitWait.
        NoteTicker.Settle = () => files.Settle(QuitWait);
        AddComponent<NoteTicker>();
    }

    /// <summary>The switches in the order Read hands them to Switches.</summary>
    ConfigEntry<bool>[] BindSwitches() =>
    [
        Popup("WishFulfilled", "Show a toast instead of the popup when a wish comes true. Click the toast, or the entry in the phone's Notifications app, to open the popup.\n愿望达成时显示提示，不再弹出窗口。点击提示或手机「通知」里的记录可打开原窗口。", true),
        Popup("ItemsReceived", "Show a toast instead of the received-items popup (bumper harvests, first-time dishes, rewards). Click it to open the popup. The small pickup pops that fade by themselves stay as they are.\n获得物品时显示提示，不再弹出窗口（丰收、初次烹成、奖励等）。点击提示可打开原窗口。拾取物品时自动消失的小提示保持不变。", true),
        Popup("WaveReport", "Show a toast instead of the zombie wave report. Click it to open the report. Off by default: the game's own report shows.\n尸潮战报改为提示显示，不再弹出窗口。点击提示可打开战报。默认关闭，显示游戏自带的战报。", false),
        Popup("SkillLevelUp", "Show a toast instead of the skill level-up popup. Click it to open the popup.\n熟练度提升时显示提示，不再弹出窗口。点击提示可打开原窗口。", true),
        Popup("DroneDelivery", "When a drone comes home, show a \"Drone delivery arrived\" toast instead of the unload popup. Click it to open the popup. Cargo that does not fit stays in the drone, as before, and then there is no popup to open.\n无人机返回时显示「无人机送货到了」提示，不再弹出卸货窗口。点击提示可打开原窗口。放不下的货物仍留在无人机里，此时没有窗口可打开。", true),
        GameToast("PopText", "Show the game's short messages (such as not enough stamina) as toasts. Identical messages in a row merge into one toast with a count. All of them go into the phone's Notifications app.\n把游戏的简短提示（例如精力不足）改为本模组的提示显示。连续出现的相同提示会合并为一条并显示次数。所有提示都会记入手机「通知」。"),
        GameToast("SystemUnlock", "Show system unlocks as toasts, and keep them in the phone's Notifications app.\n系统解锁改为提示显示，并记入手机「通知」。"),
        GameToast("CharacterUnlock", "Show new survivor unlocks as toasts, and keep them in the phone's Notifications app.\n新幸存者解锁改为提示显示，并记入手机「通知」。"),
        Config.Bind("GameToasts", "KeepGameToastLook", false, "Let the game draw its own short messages and unlocks as before, and only copy them into the phone's Notifications app. Off: they show as toasts, which stay on screen as long as Exiled's Toolkit's Seconds setting says (7 seconds by default).\n游戏的简短提示和解锁仍由游戏自己显示，只把它们记入手机「通知」。关闭时改为提示显示，停留时间由 Exiled's Toolkit 的 Seconds 设置决定（默认 7 秒）。"),
        Config.Bind("Basket", "BasketBack", true, "Show a \"The basket is back\" toast when the neighbour's or your companion's basket comes back with her return gifts, and keep it in the phone's Notifications app.\n邻居或同行者的「篮子」带着回礼回来时显示「篮子回来了」提示，并记入手机「通知」。"),
    ];

    /// <summary>
    /// Purely positional: index i is the i-th entry of BindSwitches. Index 8 is KeepGameToastLook
    /// and index 9 is BasketBack. Adding or moving a switch means changing both places and the
    /// Switches constructor.
    /// </summary>
    static Switches Read(ConfigEntry<bool>[] entries) => new(
        entries[0].Value, entries[1].Value, entries[2].Value, entries[3].Value, entries[4].Value,
        entries[5].Value, entries[6].Value, entries[7].Value, entries[8].Value, entries[9].Value);

    /// <summary>
    /// Every popup switch lives under "Popups" and defaults to on unless the caller passes false,
    /// as WaveReport does.
    /// </summary>
    ConfigEntry<bool> Popup(string key, string description, bool isOn = true) => Config.Bind("Popups", key, isOn, description);

    /// <summary>
    /// The three game-toast switches always default to on and share the "GameToasts" section with
    /// KeepGameToastLook.
    /// </summary>
    ConfigEntry<bool> GameToast(string key, string description) => Config.Bind("GameToasts", key, true, description);
}
