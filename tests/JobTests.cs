// One short test a job, each through Plugin as the loader stand-in loads it and the game
// stand-in drives it.
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using Notifications.Core;
using UnityEngine;
using Vuplex.WebView.Internal;

namespace Notifications.Tests;

/// <summary>
/// Every test builds a new Host, fires a game action and then calls host.Frames(). Toasts, history
/// rows and popup closes are asserted only after that, so the plugin's per-frame work has to run
/// before anything can be checked.
/// </summary>
public sealed class JobTests
{
    /// <summary>
    /// This is the first key of the four-argument host.Set. The tests use it to flip the toolkit's
    /// own switches, such as Toasts.Enabled, in the same way as this plugin's sections.
    /// </summary>
    private const string Toolkit = "com.dev.survivallog.exiledtoolkit";

    /// <summary>
    /// Defaults are checked from the written file. In the Popups section only WaveReport starts
    /// off, and KeepGameToastLook is the one false GameToasts switch. Each switch that is on must
    /// announce its hook in both the log and the console.
    /// </summary>
    [Fact]
    public void StartBindsTheSwitchesAndHooksTheGame()
    {
        var host = new Host();
        // The config file sits under the host's folder, so this read only passes if startup wrote
        // it.
        var config = File.ReadAllText(Path.Combine(host.Folder, "BepInEx", "config", "com.dev.survivallog.notifications.cfg"));
        foreach (var line in new[] { "[Popups]", "WishFulfilled = true", "ItemsReceived = true", "WaveReport = false", "SkillLevelUp = true", "DroneDelivery = true",
                     "[GameToasts]", "PopText = true", "SystemUnlock = true", "CharacterUnlock = true", "KeepGameToastLook = false", "[Basket]", "BasketBack = true" })
            Assert.Contains(line, config);
        foreach (var hook in new[] { "listening for the phone app's messages", "wish popups become toasts", "received-items popups become toasts",
                     "skill level-up popups become toasts", "drone deliveries become toasts", "basket returns raise a toast",
                     "the game's short texts go to toasts", "system unlocks go to toasts", "survivor unlocks go to toasts" })
        {
            Assert.Contains(hook, host.Log);
            Assert.Contains(hook, host.Console);
        }
        Assert.Contains("===== Notifications 0.4.5 started", host.Log);
        Assert.DoesNotContain("could not hook", host.Log);
        // WaveReport is off by default, so its hook line must not be logged at start.
        Assert.DoesNotContain("zombie wave reports", host.Log);
        Assert.NotNull(host.History);
    }

    [Fact]
    public void WishPopupBecomesAToastThatReopensIt()
    {
        var host = new Host();
        // The game's open action passes the five wish values. The popup's hook turns them into the
        // toast's title and body.
        Ac_WishFinished_WebOpen.SendAction(101, 5, 20, 3001, 1);
        host.Frames();
        var toast = Assert.Single(host.Toasts);
        Assert.Equal(("Wish fulfilled", "Finally had the Canned beans you longed for, Faith +5, Survival points +20, Well fed"), (toast.Title, toast.Body));
        // The toast replaces the popup, so the popup has to be closed by the time the frames end.
        Assert.False(host.IsUp<WebUI_WishFinished>());
        // The history row keeps the five arguments as a Reopen.Wish, and that is what a click on
        // the toast uses to bring the popup back.
        Assert.Equal(new Reopen.Wish(101, 5, 20, 3001, 1), Assert.Single(host.History.Entries).Reopen);
        Assert.True(host.Click(toast));
        host.Frames(1);
        Assert.True(host.IsUp<WebUI_WishFinished>());
    }

    /// <summary>
    /// Two inputs are left to the game: a "summary" presentation with a stack, and a "modal" one
    /// with no stacks. Only a modal with stacks becomes a toast, and its title comes from the
    /// bumper value: 2 gives "Bumper harvest x2".
    /// </summary>
    [Fact]
    public void ReceivedItemsBecomeAToastOnlyForFullPresentationsWithStacks()
    {
        var host = new Host();
        host.Items("summary", 0, "", (101, 1));
        host.Items("modal", 0, "nothing");
        Assert.Empty(host.Toasts);
        Assert.True(host.IsUp<WebUI_RewardList>());
        // The popup left up is closed here, so the next Items call opens a new one rather than
        // finding it already visible.
        Ac_RewardList_CloseUI.SendAction();

        host.Items("modal", 2, "A fine haul", (412, 1), (101, 3));
        var toast = Assert.Single(host.Toasts);
        Assert.Equal(("Bumper harvest x2", "A fine haul"), (toast.Title, toast.Body));
        // The console items line lists the stacks in the order they were passed, each as a name
        // and its count.
        Assert.Contains("items: Pumpkin soup x1, Canned beans x3", host.Console);
        Assert.False(host.IsUp<WebUI_RewardList>());
        Assert.True(host.Click(toast));
        Assert.True(host.IsUp<WebUI_RewardList>());
        // Splitting on the line and subtracting one counts its occurrences. Two occurrences split
        // the text into three pieces, giving 2: one when the popup first opened and one when the
        // toast click reopened it through the same hook.
        Assert.Equal(2, host.Console.Split("received-items popup opened (modal, bumper 2, super 0): A fine haul 412 x1, 101 x3").Length - 1);
    }

    [Fact]
    public void WaveReportStaysUntilSwitchedOnThenBecomesAToast()
    {
        var host = new Host();
        host.Adapter.OnTowerWaveReportReady(3, 40, 2, 1, "Scrap x5");
        host.Frames();
        Assert.Empty(host.Toasts);
        Assert.True(host.IsUp<WebUI_TowerWaveReport>());
        Ac_TowerWaveReport_WebClose.SendAction();

        // host.Set changes the switch while the game runs, and the next report is routed by the
        // new value without a restart.
        host.Set("Popups", "WaveReport", true);
        // The supplies text carries markup, and the toast body drops it: "<b>Scrap</b> x6" becomes
        // "Scrap x6".
        host.Adapter.OnTowerWaveReportReady(4, 41, 2, 1, "<b>Scrap</b> x6");
        host.Frames();
        var toast = Assert.Single(host.Toasts);
        Assert.Equal(("Wave 4 repelled", "Kills 41, Device wear 2, Door and window wear 1, Supplies Scrap x6"), (toast.Title, toast.Body));
        Assert.False(host.IsUp<WebUI_TowerWaveReport>());
        Assert.True(host.Click(toast));
        Assert.True(host.IsUp<WebUI_TowerWaveReport>());
    }

    [Fact]
    public void SkillLevelUpBecomesAToastThatReopensIt()
    {
        var host = new Host();
        // Only SystemName, NewLevel and UnlockedAbility show up in the toast: name and level form
        // the title "Skill up Cooking Lv.3", and the ability forms the body.
        host.Adapter.OnSkillLevelUpPopupOpen(new ProficiencyLevelUpInfo
        {
            SystemType = ProficiencyType.Cooking, SystemName = "Cooking", OldLevel = 2, NewLevel = 3, UnlockedAbility = "Can cook soup",
        });
        host.Frames();
        var toast = Assert.Single(host.Toasts);
        Assert.Equal(("Skill up Cooking Lv.3", "Can cook soup"), (toast.Title, toast.Body));
        Assert.False(host.IsUp<WebUI_SkillLevelUpPopup>());
        Assert.True(host.Click(toast));
        Assert.True(host.IsUp<WebUI_SkillLevelUpPopup>());
        Assert.Equal(2, host.Console.Split("skill level-up popup opened: Cooking Lv.3, Can cook soup").Length - 1);
    }

    /// <summary>
    /// A drone return raises its toast first and keeps the game's unload popup hidden until the
    /// toast is clicked. The cargo JSON's stacks appear in the items line in key order.
    /// </summary>
    [Fact]
    public void DroneDeliveryHoldsTheUnloadPopupBehindItsToast()
    {
        var host = new Host();
        var trade = BattleLogicWorld.Instance._StrangerTradeActiveManager;
        trade.SettleDroneReturn(new DroneTripComponent { CargoJson = "{\"310\":5,\"101\":2}" });
        host.Frames();
        var toast = Assert.Single(host.Toasts);
        Assert.Equal("Drone delivery arrived", toast.Title);
        Assert.Contains("items: Scrap metal x5, Canned beans x2", host.Console);
        Assert.False(host.IsUp<WebUI_RewardList>());
        Assert.True(host.Click(toast));
        Assert.True(host.IsUp<WebUI_RewardList>());
        Ac_RewardList_CloseUI.SendAction();

        // With StorageRoom at 0, the second return adds no toast and shows no reward list. The
        // toast count stays at the single toast from the first return.
        trade.StorageRoom = 0;
        trade.SettleDroneReturn(new DroneTripComponent { CargoJson = "{\"101\":2}" });
        host.Frames();
        Assert.Single(host.Toasts);
        Assert.False(host.IsUp<WebUI_RewardList>());
    }

    [Fact]
    public void IdenticalShortTextsMergeIntoOneCountedToast()
    {
        var host = new Host();
        // The three sends each run frames. The first raises a new toast, and the next two come
        // back as merges carrying the same toast Id.
        for (var time = 0; time < 3; time++)
        {
            Ac_PopText_AddPopText.SendAction("Not enough stamina");
            host.Frames();
        }
        Assert.Equal([false, true, true], host.Toasts.Select(toast => toast.IsMerge));
        Assert.Single(host.Toasts.Select(toast => toast.Id).Distinct());
        // All three sends land on one history entry whose Count is 3. Because no "short text
        // drawn" line appears, the game never drew the text itself.
        Assert.Equal(3, Assert.Single(host.History.Entries).Count);
        Assert.DoesNotContain("short text drawn", host.Console);
    }

    [Fact]
    public void SystemUnlockBecomesAToastKeptInHistory()
    {
        var host = new Host();
        // Unlock 12 becomes a toast and a history row. The game's own unlock banner is not drawn.
        host.Adapter.OnSystemUnlockToast(12);
        host.Frames();
        var toast = Assert.Single(host.Toasts);
        Assert.Equal(("System unlocked", "Drone hub, Send drones out to trade"), (toast.Title, toast.Body));
        Assert.Equal("System unlocked", Assert.Single(host.History.Entries).Content.Title);
        Assert.DoesNotContain("system unlock drawn", host.Console);
    }

    [Fact]
    public void SurvivorUnlockBecomesAToastOnlyOnTheMainScreen()
    {
        // With no save loaded, the survivor unlock is drawn by the game and no toast is raised.
        var host = new Host(save: null);
        host.Adapter.OnCharacterUnlockToast(7);
        host.Frames();
        Assert.Empty(host.Toasts);
        Assert.Contains("survivor unlock drawn: 7", host.Console);

        // After Slot1 loads, the same unlock becomes a toast. History then holds exactly one
        // entry, the toasted one.
        GameSaveManager.Instance.Load("Slot1");
        host.Adapter.OnCharacterUnlockToast(7);
        host.Frames();
        var toast = Assert.Single(host.Toasts);
        Assert.Equal(("New survivor unlocked", "The doctor, Choose them from the main menu when you pick a survivor"), (toast.Title, toast.Body));
        Assert.Single(host.History.Entries);
    }

    [Fact]
    public void KeepingTheGameLookOnlyCopiesIntoHistory()
    {
        var host = new Host();
        // With KeepGameToastLook on, the game draws both kinds itself, and this plugin only copies
        // them into history.
        host.Set("GameToasts", "KeepGameToastLook", true);
        host.Adapter.OnSystemUnlockToast(12);
        Ac_PopText_AddPopText.SendAction("Not enough stamina");
        Ac_PopText_AddPopText.SendAction("Not enough stamina");
        host.Frames();
        Assert.Empty(host.Toasts);
        Assert.Contains("system unlock drawn: 12", host.Console);
        Assert.Equal(2, host.Console.Split("short text drawn: Not enough stamina").Length - 1);
        // Entries are listed newest first. The two identical short texts, sent back to back, share
        // one entry with Count 2.
        Assert.Equal([("Not enough stamina", 2), ("System unlocked", 1)], host.History.Entries.Select(entry => (entry.Content.Title, entry.Count)));
    }

    [Fact]
    public void BasketBackRaisesAToastWhenPendingReturnsFall()
    {
        var host = new Host();
        var baskets = BattleLogicWorld.Instance._NeighborBasketReturnManager;
        // Settling with no pending returns raises nothing. After two pending returns are added,
        // the same call raises "The basket is back".
        baskets.SettleReturn();
        host.Frames();
        Assert.Empty(host.Toasts);
        baskets.pendingReturns.AddRange([1, 5]);
        baskets.SettleReturn();
        host.Frames();
        var toast = Assert.Single(host.Toasts);
        Assert.Equal("The basket is back", toast.Title);
        Assert.Equal("The basket is back", Assert.Single(host.History.Entries).Content.Title);
    }

    [Fact]
    public void ToolkitToastsOffLeavePopupsUpAndRecordThem()
    {
        var host = new Host();
        // Turning the toolkit's toasts off leaves the popup on screen. It is still recorded, with
        // ToastId 0 because no toast exists.
        host.Set(Toolkit, "Toasts", "Enabled", false);
        Ac_WishFinished_WebOpen.SendAction(101, 5, 20, 3001, 1);
        host.Frames(1);
        Assert.Empty(host.Toasts);
        Assert.True(host.IsUp<WebUI_WishFinished>());
        var row = Assert.Single(host.History.Entries);
        Assert.Equal((0L, "Wish fulfilled"), (row.ToastId, row.Content.Title));
    }

    [Fact]
    public void LiveSettingsReachEveryConsumer()
    {
        var host = new Host();
        // Switching PopText off rewrites the logged summary without short texts. The next short
        // text then reaches neither toasts nor history.
        host.Set("GameToasts", "PopText", false);
        Assert.Contains("popups as toasts: wish, items, skill up, drone delivery; game toasts: system unlocks, survivor unlocks; basket returns", host.Log);
        Ac_PopText_AddPopText.SendAction("Not enough stamina");
        host.Frames();
        Assert.Empty(host.Toasts);
        Assert.Empty(host.History.Entries);
        host.Set("Popups", "WaveReport", true);
        Assert.Contains("zombie wave reports become toasts", host.Log);
    }

    [Fact]
    public void PhoneAppShowsTheHistoryAndCarriesOutPageReports()
    {
        var host = new Host();
        Ac_WishFinished_WebOpen.SendAction(101, 5, 20, 3001, 1);
        Ac_PopText_AddPopText.SendAction("Not enough stamina");
        // The frames run long enough for the page file to be written with the history set into
        // window.__slnotify.
        host.Frames(1.5);
        var page = File.ReadAllText(BaseWebView.PagePath);
        Assert.Contains("window.__slnotify = {", page);
        Assert.Contains("\"title\":\"Wish fulfilled\"", page);

        // Seq 1 is the wish and seq 2 the short text, since entries are numbered in the order
        // recorded. Opening 1 reopens the wish popup.
        host.Page("slmod|notifications|open|1");
        Assert.True(host.IsUp<WebUI_WishFinished>());
        // Reading 1 leaves only seq 2 unread. Seen 2 moves the seen mark past both, so the unread
        // count drops to 0.
        host.Page("slmod|notifications|read|1");
        Assert.Equal(1, host.History.UnreadCount);
        host.Page("slmod|notifications|seen|2");
        Assert.Equal(0, host.History.UnreadCount);
        // Clearing up to 2 empties history. After a frame, the newest .set( line in the page
        // reports that none were kept.
        host.Page("slmod|notifications|clear|2");
        host.Frames(1);
        Assert.Empty(host.History.Entries);
        Assert.Contains("\"kept\":0", File.ReadAllLines(BaseWebView.PagePath).Last(line => line.Contains(".set(")));

        // A noscript report makes the script get installed again, so the page then holds two
        // copies of window.__slnotify.
        host.Page("slmod|notifications|noscript");
        Assert.Equal(2, File.ReadAllText(BaseWebView.PagePath).Split("window.__slnotify = {").Length - 1);
        // A message without the mod's prefix is passed on to the game's own web UI handler.
        host.Page("hello");
        Assert.Contains("the web UI handled a page message: hello", host.Console);
    }

    [Fact]
    public void HistoryIsKeptPerSave()
    {
        var first = new Host();
        Ac_WishFinished_WebOpen.SendAction(101, 5, 20, 3001, 1);
        first.Page("slmod|notifications|read|1");
        // Quitting writes the history of Slot1 to Slot1.json under the notifications folder.
        Engine.Quit();
        Assert.Contains("Wish fulfilled", File.ReadAllText(Path.Combine(first.Folder, "BepInEx", "config", "notifications", "Slot1.json")));

        // The new host reuses the folder with no save loaded. A text made at the menu is held
        // loose until Slot1 loads, and then it becomes the newest entry. The wish keeps its read
        // state from the file.
        var again = new Host(first.Folder, save: null);
        Ac_PopText_AddPopText.SendAction("Made at the menu");
        again.Frames();
        GameSaveManager.Instance.Load("Slot1");
        again.Frames();
        Assert.Equal(["Made at the menu", "Wish fulfilled"], again.History.Entries.Select(entry => entry.Content.Title));
        Assert.Equal([true, false], again.History.Entries.Select(again.History.IsUnread));

        // An unreadable Slot2.json loads as empty history. The file is moved aside under a name
        // ending in ".bad".
        File.WriteAllText(Path.Combine(first.Folder, "BepInEx", "config", "notifications", "Slot2.json"), "{ damaged");
        GameSaveManager.Instance.Load("Slot2");
        again.Frames();
        Assert.Empty(again.History.Entries);
        Assert.Single(Directory.GetFiles(Path.Combine(first.Folder, "BepInEx", "config", "notifications"), "Slot2.json.*.bad"));

    }

    [Fact]
    public void PopupCloserClosesOnceFullyUpAndLogsItsSteps()
    {
        var host = new Host();
        Ac_WishFinished_WebOpen.SendAction(101, 5, 20, 3001, 1);
        host.Frames(1);
        Assert.False(host.IsUp<WebUI_WishFinished>());
        Assert.Contains("wish popup: toast shown, popup closed by the game's close action after 1 frame(s)", host.Log);
        Assert.Contains("wish popup: gone after its close", host.Log);
        Assert.Contains("750 ms after the last close (wish popup), nothing is left to close", host.Log);
    }
}
