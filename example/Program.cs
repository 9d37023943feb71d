// The start: does the host's part. It loads the toolkit's replacement and the plug-in through the
// loader stand-in, then turns each typed line into a game event through the stand-ins and runs
// half a second of frames after it.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using UnityEngine;
using Vuplex.WebView.Internal;
using Pairs = Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.KeyValuePair<int, int>>;

// Printed for any line no case accepts and after a caught parse error; each line lists the words
// its case reads, in order.
const string Usage = """
    commands (each is followed by half a second of frames):
      load SAVE                          load a save (its file name)
      menu                               leave to the main menu
      lang en|zh                         switch the language
      wish ITEM FAITH SURVIVAL BUFF POOL a wish comes true
      items PRESENTATION BUMPER ID:COUNT[,ID:COUNT...] [DESC...]   a received-items popup
      wave INDEX KILLS DEVICE STRUCTURE [SUPPLIES...]               a wave report
      skill NAME LEVEL [ABILITY...]      a skill level-up
      text MESSAGE...                    a short text
      system ID                          a system unlock (12 is known)
      survivor ID                        a survivor unlock (7 is known)
      drone CARGO_JSON                   a drone comes home, e.g. drone {"101":2,"310":5}
      drone-full CARGO_JSON              a drone comes home with cargo that does not fit
      basket                             a basket return falls due and settles
      click TOAST_ID                     click a toast
      page MESSAGE                       a page message, e.g. page slmod|notifications|open|1
      set SECTION.KEY VALUE              set a config entry of either plug-in
      wait SECONDS                       let time pass
      quit                               quit the game
    """;

var game = args.Length > 0 ? args[0] : "game";
// The game's install holds the pictures its web UI loads; a new game folder gets the stand-in's.
var pictures = Path.Combine(game, "Game_Data", "StreamingAssets", "WebUI", "icons");
// Only a missing folder is created and filled, so pictures already in an existing folder are never
// overwritten.
if (!Directory.Exists(pictures))
{
    Directory.CreateDirectory(pictures);
    var dot = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
    // Each name gets a .png with the same bytes; IconIndex keys files by name without folder or
    // ending, ignoring case.
    foreach (var name in new[] { "icon_item_101", "Item_205", "icon_item_310", "icon_item_412" }) File.WriteAllBytes(Path.Combine(pictures, name + ".png"), dot);
}

IL2CPPChainloader.Instance.Load(game, typeof(ToolkitPlugin), typeof(Notifications.Plugin));
Engine.Run(0.5);
Console.WriteLine("game folder: " + Engine.GameFolder + "; type a command, or help");

// ReadLine gives null at end of input, which ends the loop.
while (Console.ReadLine() is { } line)
{
    // Runs of spaces make no empty words; a blank line has no words and is skipped without running
    // frames.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (words.Length == 0) continue;
    // Rest rejoins words from an index with single spaces, giving an empty string past the end; a
    // FormatException or OverflowException from Number on bad text is caught below.
    string Rest(int from) => string.Join(' ', words.Skip(from));
    int Number(int at) => int.Parse(words[at]);
    try
    {
        var ui = ReduxUISystem.Instance;
        switch (words[0])
        {
            // Each when guard checks the word count; a line failing it falls to default, which
            // prints the usage without running frames.
            case "load" when words.Length == 2:
                GameSaveManager.Instance.Load(words[1]);
                break;
            case "menu":
                GameSaveManager.Instance.LeaveToMenu();
                break;
            case "lang" when words.Length == 2 && words[1] is "en" or "zh":
                SettingManager.Instance.Chinese = words[1] == "zh";
                break;
            case "wish" when words.Length == 6:
                Ac_WishFinished_WebOpen.SendAction(Number(1), Number(2), Number(3), Number(4), Number(5));
                break;
            case "items" when words.Length >= 4:
                // Stacks split on commas, then on colons: 101:2,310:5 gives (101, 2) and (310, 5);
                // a pair without a colon throws IndexOutOfRangeException, caught below.
                var stacks = words[3].Split(',').Select(pair => pair.Split(':')).Select(pair => (Id: int.Parse(pair[0]), Count: int.Parse(pair[1]))).ToList();
                var list = new Pairs();
                foreach (var (id, count) in stacks) list.Add(new(id, count));
                // For example, items newDish 3 101:2 Fresh soup passes newDish as presentation, 3
                // as bumper and Fresh soup as description.
                Ac_RewardList_OpenAddItem.SendAction(list, null, Number(2), 0, words[1], Rest(4));
                break;
            case "wave" when words.Length >= 5:
                ui._logicAdapter.OnTowerWaveReportReady(Number(1), Number(2), Number(3), Number(4), Rest(5));
                break;
            case "skill" when words.Length >= 3:
                // The old level is always one below the typed one and the type always Cooking:
                // skill Cooking 3 Knife work goes from 2 to 3.
                ui._logicAdapter.OnSkillLevelUpPopupOpen(new ProficiencyLevelUpInfo
                {
                    SystemType = ProficiencyType.Cooking, SystemName = words[1], OldLevel = Number(2) - 1, NewLevel = Number(2), UnlockedAbility = Rest(3),
                });
                break;
            case "text" when words.Length >= 2:
                Ac_PopText_AddPopText.SendAction(Rest(1));
                break;
            case "system" when words.Length == 2:
                ui._logicAdapter.OnSystemUnlockToast(Number(1));
                break;
            case "survivor" when words.Length == 2:
                ui._logicAdapter.OnCharacterUnlockToast(Number(1));
                break;
            // Both drone forms need a battle world; without one the line falls to default and
            // prints the usage.
            case "drone" or "drone-full" when words.Length >= 2 && BattleLogicWorld.IsInstanceCreated:
                var trade = BattleLogicWorld.Instance._StrangerTradeActiveManager;
                // Setting the storage room to zero before settling leaves no room for the cargo.
                if (words[0] == "drone-full") trade.StorageRoom = 0;
                trade.SettleDroneReturn(new DroneTripComponent { CargoJson = Rest(1) });
                break;
            case "basket" when BattleLogicWorld.IsInstanceCreated:
                var world = BattleLogicWorld.Instance;
                world._NeighborBasketReturnManager.pendingReturns.Add(world._GameTimeManager.GetDay());
                world._NeighborBasketReturnManager.SettleReturn();
                break;
            case "click" when words.Length == 2:
                Console.WriteLine(Toasts.Activate(new ToastId(long.Parse(words[1]))) ? "clicked" : "that toast is not showing");
                break;
            case "page" when words.Length >= 2:
                ((BaseWebView)ui.GetWebUILayer().canvasWebViewPrefab.WebView).HandleMessageEmitted(Rest(1));
                break;
            // The list pattern needs exactly one dot: A.B gives section A and key B, while no dot
            // or two dots fall to default.
            case "set" when words.Length == 3 && words[1].Split('.') is [var section, var key]:
                // No matching entry throws FormatException, so the catch prints no such entry and
                // the usage.
                if (!Set(section, key, words[2])) throw new FormatException("no such entry");
                break;
            case "wait" when words.Length == 2:
                // Invariant culture reads 1.5 the same on any locale; continue skips the half
                // second below, so only the given time passes.
                Engine.Run(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture));
                continue;
            case "quit":
                Engine.Quit();
                return;
            default:
                Console.WriteLine(Usage);
                continue;
        }
    }
    catch (Exception ex) when (ex is FormatException or OverflowException or IndexOutOfRangeException or System.Text.Json.JsonException)
    {
        Console.WriteLine(ex.Message);
        Console.WriteLine(Usage);
        continue;
    }

    Engine.Run(0.5);
}

Engine.Quit();

// A config entry of either plug-in, as a user changes it while the game runs.
static bool Set(string section, string key, string value)
{
    // Plug-ins are searched in the chainloader's order; the first matching entry wins.
    foreach (var plugin in IL2CPPChainloader.Instance.Plugins.Values.Select(info => (BasePlugin)info.Instance))
    {
        // A bool entry is tried before an int entry under the same section and key; a value that
        // does not parse throws from Parse.
        if (plugin.Config.TryGetEntry(section, key, out ConfigEntry<bool> flag))
        {
            flag.Value = bool.Parse(value);
            return true;
        }

        if (plugin.Config.TryGetEntry(section, key, out ConfigEntry<int> number))
        {
            number.Value = int.Parse(value);
            return true;
        }
    }

    return false;
}
