// The rules, branches and error paths the jobs rest on, related cases grouped.
using Notifications.Adapters;
using Notifications.Core;
using static Notifications.Core.PopupKind;

namespace Notifications.Tests;

/// <summary>
/// Expect registers a popup the mod means to close. Each Due call is given the frame, the time and
/// what is seen of each popup, and returns the close steps due at that moment.
/// </summary>
public sealed class PendingClosesTests
{
    /// <summary>
    /// The helper reports the same sight for every popup kind, so each case sets one state per
    /// frame.
    /// </summary>
    private static IReadOnlyList<CloseStep> Due(PendingCloses closes, int frame, double now, PopupSight sight) => closes.Due(frame, now, _ => sight);

    /// <summary>
    /// Trace from an Expect at frame 10, time 1.0. At frame 10 nothing happens even though the
    /// popup is Full, and at frame 11 a Summary is not closed. Frame 12 gives Close(Wish, 2), where
    /// 2 is 12 − 10. The popup is Down at 13 but settles as Gone only at 15. The Quiet step comes
    /// at time 1.83, 0.81 after the close at 1.02, while 1.5 is still too soon.
    /// </summary>
    [Fact]
    public void ClosesOnceFullThenAnswersAndFallsQuiet()
    {
        var closes = new PendingCloses();
        closes.Expect(Wish, 10, 1.0);
        Assert.Empty(Due(closes, 10, 1.0, PopupSight.Full));
        Assert.Empty(Due(closes, 11, 1.01, PopupSight.Summary));
        Assert.Equal([new CloseStep.Close(Wish, 2)], Due(closes, 12, 1.02, PopupSight.Full));
        Assert.Empty(Due(closes, 13, 1.03, PopupSight.Down));
        Assert.Equal([new CloseStep.Settled(Wish, AfterClose.Gone)], Due(closes, 15, 1.08, PopupSight.Down));
        Assert.Empty(Due(closes, 16, 1.5, PopupSight.Down));
        Assert.Equal([new CloseStep.Quiet(Wish)], Due(closes, 17, 1.83, PopupSight.Down));
        Assert.Empty(Due(closes, 18, 3, PopupSight.Down));
    }

    /// <summary>
    /// A popup still Full after its close gets one CloseAgain at frame 5. If it is still Full at
    /// frame 8, it is reported LeftVisible and no third close follows.
    /// </summary>
    [Fact]
    public void ClosesAgainOnceThenLeavesItVisible()
    {
        var closes = new PendingCloses();
        closes.Expect(Skill, 1, 0);
        Assert.IsType<CloseStep.Close>(Assert.Single(Due(closes, 2, 0.1, PopupSight.Full)));
        Assert.Equal([new CloseStep.CloseAgain(Skill, 2)], Due(closes, 5, 0.2, PopupSight.Full));
        Assert.Equal([new CloseStep.LeftVisible(Skill)], Due(closes, 8, 0.3, PopupSight.Full));
    }

    /// <summary>
    /// A popup closed at frame 2, gone at frame 3 and back as a Summary at frame 5 settles as
    /// LeftToTheGame. For Wave, a second Expect arriving while it settles gives OpenedAgainToClose,
    /// then a new Close whose 3 is 15 − 12.
    /// </summary>
    [Fact]
    public void TellsAWindowUpAgainAndATapRepeatedWhileSettling()
    {
        var closes = new PendingCloses();
        closes.Expect(Items, 1, 0);
        Due(closes, 2, 0.1, PopupSight.Full);
        Due(closes, 3, 0.15, PopupSight.Down);
        Assert.Equal([new CloseStep.Settled(Items, AfterClose.LeftToTheGame)], Due(closes, 5, 0.2, PopupSight.Summary));

        closes.Expect(Wave, 10, 1);
        Due(closes, 11, 1.1, PopupSight.Full);
        closes.Expect(Wave, 12, 1.12);
        Assert.Equal([new CloseStep.Settled(Wave, AfterClose.OpenedAgainToClose)], Due(closes, 14, 1.2, PopupSight.Full));
        Assert.Equal([new CloseStep.Close(Wave, 3)], Due(closes, 15, 1.21, PopupSight.Full));
    }

    /// <summary>
    /// Both popups are expected at time 10. Cancel drops Skill once and returns false the second
    /// time. Wish is never seen Full, so at 14.9 nothing is due, at 15 it gives up, and later
    /// frames stay silent even when the popup is Full.
    /// </summary>
    [Fact]
    public void GivesUpAfterFiveSecondsAndForgetsACancelledTap()
    {
        var closes = new PendingCloses();
        closes.Expect(Wish, 1, 10);
        closes.Expect(Skill, 1, 10);
        Assert.True(closes.Cancel(Skill));
        Assert.False(closes.Cancel(Skill));
        Assert.Empty(Due(closes, 100, 14.9, PopupSight.Down));
        Assert.Equal([new CloseStep.GiveUp(Wish)], Due(closes, 101, 15, PopupSight.Down));
        Assert.Empty(Due(closes, 200, 30, PopupSight.Full));
    }

    /// <summary>
    /// Each step carries its own Line, which is the text the plugin writes to its log.
    /// </summary>
    [Fact]
    public void EveryStepHasItsLine()
    {
        Assert.Equal("wish popup: gone after its close", new CloseStep.Settled(Wish, AfterClose.Gone).Line);
        Assert.Contains("something the mod leaves to the game", new CloseStep.Settled(Items, AfterClose.LeftToTheGame).Line);
        Assert.Contains("that open gets its own close", new CloseStep.Settled(Wave, AfterClose.OpenedAgainToClose).Line);
    }
}

public sealed class HistoryTests
{
    /// <summary>
    /// A fixed UTC start keeps the time-window tests exact.
    /// </summary>
    private static readonly DateTime Start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static Note Text(string title) => new("Game", title, null, NoteKind.Info);

    private static ToastNote Toast(long id, string title, bool isMerge = false) => new(id, Text(title), Start, true, isMerge);

    /// <summary>
    /// Records go to seq 1 and 2 with marks 1 and 2. The merge on toast 5 keeps seq 1, takes mark 3
    /// and count 2, and moves "a" ahead of "b". A merge for a toast with no entry starts a third
    /// entry.
    /// </summary>
    [Fact]
    public void AToastMergeRaisesItsEntryAndAnUnknownOneStartsAnother()
    {
        var history = new History();
        history.Record(Toast(5, "a"), null, null);
        history.Record(Toast(6, "b"), new GameStamp(2, 9), null);
        var raised = history.Record(Toast(5, "a", isMerge: true), null, new Reopen.Wish(1, 0, 0, 0, 0));
        Assert.Equal((1L, 3L, 2), (raised.Seq, raised.Mark, raised.Count));
        Assert.Equal(["a", "b"], history.Entries.Select(entry => entry.Content.Title));
        Assert.NotNull(raised.Reopen);
        history.Record(Toast(9, "c", isMerge: true), null, null);
        Assert.Equal(3, history.Entries.Count);
    }

    /// <summary>
    /// Repeats at 8 s and 18 s merge, because each lands within 10 s of the last one (18 − 8 = 10).
    /// The repeat at 29 s is 11 s later, so it starts a new entry. Local "b" does not merge into
    /// the toast entry for "b", because that entry has a toast.
    /// </summary>
    [Fact]
    public void ALocalRepeatMergesOnlyIntoTheNewestToastlessEntryWithinTenSeconds()
    {
        var history = new History();
        history.RecordLocal(Text("a"), Start, null, null);
        history.RecordLocal(Text("a"), Start.AddSeconds(8), null, null);
        history.RecordLocal(Text("a"), Start.AddSeconds(18), null, null);
        Assert.Equal(3, Assert.Single(history.Entries).Count);
        history.RecordLocal(Text("a"), Start.AddSeconds(29), null, null);
        Assert.Equal(2, history.Entries.Count);
        history.Record(Toast(4, "b"), null, null);
        history.RecordLocal(Text("b"), Start.AddSeconds(30), null, null);
        Assert.Equal(4, history.Entries.Count);
    }

    /// <summary>
    /// Cap + 1 records are made, and the oldest, n0, is dropped. Entries[0] being n500 puts Cap at
    /// 500, with n1 now the oldest.
    /// </summary>
    [Fact]
    public void KeepsTheNewestCapEntries()
    {
        var history = new History();
        for (var index = 0; index <= History.Cap; index++) history.RecordLocal(Text("n" + index), Start.AddMinutes(index), null, null);
        Assert.Equal(History.Cap, history.Entries.Count);
        Assert.Equal(("n500", "n1"), (history.Entries[0].Content.Title, history.Entries[^1].Content.Title));
    }

    /// <summary>
    /// MarkSeen only moves forward: 1 after 2 fails. MarkSeen(100) is clamped to the highest mark,
    /// 3. The merge on seq 4 gives it mark 5, which is above its read mark 4 and the seen mark 3,
    /// so it counts as unread again.
    /// </summary>
    [Fact]
    public void SeenAndReadMarksDecideWhatIsUnread()
    {
        var history = new History();
        for (var index = 0; index < 3; index++) history.Record(Toast(index + 1, "t" + index), null, null);
        Assert.True(history.MarkSeen(2));
        Assert.False(history.MarkSeen(1));
        Assert.True(history.MarkSeen(100));
        Assert.Equal(3, history.SeenMark);
        Assert.Equal(0, history.UnreadCount);

        history.Record(Toast(9, "u"), null, null);
        Assert.True(history.MarkRead(4));
        Assert.False(history.MarkRead(4));
        history.Record(Toast(9, "u", isMerge: true), null, null);
        Assert.Equal(1, history.UnreadCount);
    }

    /// <summary>
    /// Attach sets a reopen only once, so the later Wish(2) is refused and the first one stays.
    /// Once toast 2 is forgotten its entry can't be clicked, and a merge for toast 2 starts seq 3.
    /// Clear(2) removes the two entries with marks up to 2.
    /// </summary>
    [Fact]
    public void ClearsByMarkAttachesOnceAndForgetsToasts()
    {
        var history = new History();
        history.Record(Toast(1, "a"), null, null);
        history.Record(Toast(2, "b"), null, null);
        Assert.False(history.Attach(0, new Reopen.Wish(1, 0, 0, 0, 0)));
        Assert.True(history.Attach(1, new Reopen.Wish(1, 0, 0, 0, 0)));
        Assert.False(history.Attach(1, new Reopen.Wish(2, 0, 0, 0, 0)));
        Assert.Equal(1, history.Find(1).Reopen is Reopen.Wish wish ? wish.ItemConfigId : 0);
        Assert.True(history.ForgetToast(2));
        Assert.False(history.ForgetToast(2));
        Assert.False(history.Find(2).IsClickable);
        history.Record(Toast(2, "b", isMerge: true), null, null);
        Assert.Equal(2, history.Clear(2));
        Assert.Equal(3, Assert.Single(history.Entries).Seq);
    }

    /// <summary>
    /// The absorbed entries get seqs above this history's own and stay newest, keeping their order.
    /// Next ends one past the highest seq, which is 4.
    /// </summary>
    [Fact]
    public void AbsorbRenumbersTheOtherRecordsEntriesAsNewest()
    {
        var history = new History();
        history.Record(Toast(1, "mine"), null, null);
        var other = new History();
        other.Record(Toast(7, "old"), null, null);
        other.Record(Toast(8, "new"), null, null);
        history.Absorb(other);
        Assert.Equal([("new", 3L), ("old", 2L), ("mine", 1L)], history.Entries.Select(entry => (entry.Content.Title, entry.Seq)));
        Assert.Equal(4, history.Next);
    }

    /// <summary>
    /// The input has Cap + 3 entries, and only Cap are kept. Next is raised from 5 to Cap + 4, one
    /// past the highest seq given. The seen mark is clamped from 9000 down to Cap + 3. For an empty
    /// list, next 0 becomes 1 and seen mark −3 becomes 0.
    /// </summary>
    [Fact]
    public void TheFileConstructorKeepsItsCountersWithinBounds()
    {
        var entries = Enumerable.Range(1, History.Cap + 3).Reverse()
            .Select(seq => new HistoryEntry(seq, seq, Text("e"), 1, Start, Start, null, null)).ToList();
        var history = new History(entries, next: 5, seenMark: 9000);
        Assert.Equal((History.Cap, History.Cap + 4L, History.Cap + 3L), (history.Entries.Count, history.Next, history.SeenMark));
        Assert.Equal((1L, 0L), (new History([], 0, -3).Next, new History([], 0, -3).SeenMark));
    }
}

public sealed class WaitingTests
{
    [Fact]
    public void ToastWaitHandsOutQueuedPopupsThenTheLateOne()
    {
        var wait = new ToastWait();
        var now = DateTime.UtcNow;
        Reopen first = new Reopen.Wish(1, 0, 0, 0, 0), second = new Reopen.Wish(2, 0, 0, 0, 0), late = new Reopen.Wish(3, 0, 0, 0, 0);
        // Attach fails while toast 1 has nothing queued. After two Adds it succeeds, and the three
        // popups come out of Take in the order they were added, then null.
        Assert.False(wait.Attach(1, late));
        wait.Add(1, first, now);
        wait.Add(1, second, now);
        Assert.True(wait.Attach(1, late));
        Assert.Equal([first, second, late, null], new[] { wait.Take(1), wait.Take(1), wait.Take(1), wait.Take(1) });
        wait.Add(2, late, now);
        Assert.Equal(late, wait.Take(2));
        wait.Add(3, first, now);
        // Once a later Add comes 61 s after it, the popup queued for toast 3 is no longer handed
        // out.
        wait.Add(4, second, now + TimeSpan.FromSeconds(61));
        Assert.Null(wait.Take(3));
    }

    [Fact]
    public void DroneCargoParsesAndComparesStacks()
    {
        // Duplicate keys add up: item 5 gets 2 + 4 = 6 and keeps its first position. Id 0, a
        // non-numeric key and a negative count are all dropped.
        Assert.Equal([new ItemStack(5, 6), new ItemStack(3, 1)], DroneCargo.Parse("{\"5\":2,\"3\":1,\"5\":4,\"0\":3,\"abc\":1,\"7\":-1}"));
        Assert.Empty(DroneCargo.Parse("[1]"));
        Assert.Empty(DroneCargo.Parse("{bad"));
        Assert.Empty(DroneCargo.Parse(null));
        Assert.Empty(DroneCargo.Parse("{\"5\":\"x\"}"));
        // Only the flags false, true, false with a non-empty cargo string hand over. Flipping any
        // one flag, or passing an empty string, returns false.
        Assert.True(DroneCargo.HandsOver(false, true, false, "{}"));
        Assert.False(DroneCargo.HandsOver(true, true, false, "{}") || DroneCargo.HandsOver(false, false, false, "{}")
            || DroneCargo.HandsOver(false, true, true, "{}") || DroneCargo.HandsOver(false, true, false, ""));
        // Covers is false when the second list's two stacks of item 5 add up to 7 against 6, and
        // also when the second list is empty. IsExactly is false when the first list has an extra
        // stack.
        Assert.False(DroneCargo.Covers([new(5, 6)], [new(5, 4), new(5, 3)]));
        Assert.False(DroneCargo.Covers([new(5, 6)], []));
        Assert.True(DroneCargo.Covers([new(5, 2), new(3, 1)], [new(5, 2)]));
        Assert.False(DroneCargo.IsExactly([new(5, 2), new(3, 1)], [new(5, 2)]));
    }

    [Fact]
    public void DroneAwaitClaimsTheExactCargoFirstAndOnlyForTheUnload()
    {
        // Claim needs the popup's plain description to match the label, so "Other" and "" get
        // nothing. The exact cargo is claimed before the covering one even though it was expected
        // later. GiveUp returns the popup that was claimed.
        var wait = new DroneAwait();
        var covering = wait.Expect([new(5, 2), new(3, 1)], 0);
        var exact = wait.Expect([new(5, 2)], 1);
        var popup = new Reopen.Items([new(5, 2)], null, 0, 0, "modal", "<b>Unloaded</b> ");
        Assert.Null(wait.Claim(popup, "Other", 2));
        Assert.Null(wait.Claim(popup, "", 2));
        Assert.Same(exact, wait.Claim(popup, "Unloaded", 2));
        Assert.Same(covering, wait.Claim(popup, "Unloaded", 2));
        Assert.Same(popup, wait.GiveUp(covering));
        wait.Expect([new(5, 2)], 0);
        // A claim at time 31 against an Expect at 0 comes too late and returns null.
        Assert.Null(wait.Claim(popup, "Unloaded", 31));
    }
}

public sealed class PageTests
{
    [Fact]
    public void ParseReadsEachReportWithOrWithoutThePrefix()
    {
        // Parse accepts messages with or without the "slmod|notifications|" prefix. Diag keeps the
        // rest of the message whole. A negative or empty number gives Unknown with the unprefixed
        // text.
        Assert.Equal(new PageMessage.Open(12), PageMessage.Parse("slmod|notifications|open|12"));
        Assert.Equal(new PageMessage.Seen(3), PageMessage.Parse("seen|3"));
        Assert.Equal(new PageMessage.Read(4), PageMessage.Parse("slmod|notifications|read|4"));
        Assert.Equal(new PageMessage.Clear(5), PageMessage.Parse("clear|5"));
        Assert.Equal(new PageMessage.Resync(), PageMessage.Parse("slmod|notifications|resync"));
        Assert.Equal(new PageMessage.NoScript(), PageMessage.Parse("noscript"));
        Assert.Equal(new PageMessage.Diag("a|b"), PageMessage.Parse("diag|a|b"));
        Assert.Equal(new PageMessage.Unknown("open|-3"), PageMessage.Parse("slmod|notifications|open|-3"));
        Assert.Equal(new PageMessage.Unknown("clear|"), PageMessage.Parse("clear|"));
        // IsOurs needs the full prefix, so an unprefixed message and null are both rejected.
        Assert.False(PageMessage.IsOurs("open|1") || PageMessage.IsOurs(null));
    }

    [Fact]
    public void PhoneSyncInstallsUpdatesProbesAndRetries()
    {
        var sync = new PhoneSync();
        // In this trace the first call installs. The revision changes from 1 to 2, but the update
        // waits until 1.0 s. A probe follows 2 s after that update with no change. Resend forces
        // an update at once. ScriptMissing brings a reinstall at 4.1, and NotSent(5) holds off the
        // next install until 7.
        Assert.Equal(PhoneStep.Install, sync.Next(0, 1));
        Assert.Equal(PhoneStep.Wait, sync.Next(0.5, 1));
        Assert.Equal(PhoneStep.Wait, sync.Next(0.9, 2));
        Assert.Equal(PhoneStep.Update, sync.Next(1.0, 2));
        Assert.Equal(PhoneStep.Wait, sync.Next(2.5, 2));
        Assert.Equal(PhoneStep.Probe, sync.Next(3.0, 2));
        sync.Resend();
        Assert.Equal(PhoneStep.Update, sync.Next(3.1, 2));
        sync.ScriptMissing();
        Assert.Equal(PhoneStep.Wait, sync.Next(3.2, 2));
        Assert.Equal(PhoneStep.Install, sync.Next(4.1, 2));
        sync.NotSent(5);
        Assert.Equal(PhoneStep.Wait, sync.Next(6.9, 2));
        Assert.Equal(PhoneStep.Install, sync.Next(7, 2));
    }

    [Fact]
    public void PhoneListSendsRowsWholeOnlyWhenThePageLacksThem()
    {
        var history = new History();
        var now = DateTime.UtcNow;
        history.RecordLocal(new Note("Game", "a", null, NoteKind.Info), now, null, null);
        history.RecordLocal(new Note("Other mod", "b", "body", NoteKind.Warning), now, new GameStamp(3, 7), new Reopen.Items([new(101, 2)], null, 0, 0, "modal", "d"));
        var list = new PhoneList();
        // The first list sends the text table and every row whole. The item row shows
        // "cat":"popup", "glyph":"box" and "item101" from the Words lookup.
        var first = list.Json(history, new Words(false), 3);
        Assert.Contains("\"text\":{", first);
        Assert.Contains("\"seq\":1,", first);
        Assert.Contains("\"cat\":\"popup\",\"glyph\":\"box\"", first);
        Assert.Contains("\"name\":\"item101\",\"count\":2", first);
        // Repeating the call sends only the seqs [2,1], because the page already has those rows.
        Assert.EndsWith("\"rows\":[2,1]}", list.Json(history, new Words(false), 3));
        history.MarkRead(1);
        var read = list.Json(history, new Words(false), 3);
        // Marking seq 1 read changes that row, so it is sent whole again, without the text table.
        // Forget resends everything, and text is sent again when the words are asked for in
        // Chinese.
        Assert.Contains("\"rows\":[2,{\"seq\":1,", read);
        Assert.DoesNotContain("\"text\"", read);
        list.Forget();
        Assert.Contains("\"text\":{", list.Json(history, new Words(false), 3));
        Assert.Contains("\"text\":{", list.Json(history, new Words(true), 3));
        Assert.Contains("\"rows\":[]", list.Json(null, new Words(true), null));
    }
}

public sealed class RoutingTests
{
    /// <summary>
    /// Out records each call and returns the configured answer from Raise, so a test can see
    /// whether the route raised, kept, or did both.
    /// </summary>
    private sealed class Out(bool raises) : INoticeOut
    {
        public List<string> Calls { get; } = [];

        public bool Raise(Note note, Reopen reopen)
        {
            Calls.Add("raise");
            return raises;
        }

        public void Keep(Note note, Reopen reopen) => Calls.Add("keep");
    }

    [Fact]
    public void HandlingFollowsTheSwitchTheLookAndTheToolkit()
    {
        // The switch comes first: off means Leave. Keeping the game's look or having the toolkit's
        // toasts off means HistoryOnly. Only on, not keeping the look and toolkit on gives
        // Replace.
        Assert.Equal(GameToastHandling.Leave, Handling.GameToast(false, false, true));
        Assert.Equal(GameToastHandling.HistoryOnly, Handling.GameToast(true, true, true));
        Assert.Equal(GameToastHandling.HistoryOnly, Handling.GameToast(true, false, false));
        Assert.Equal(GameToastHandling.Replace, Handling.GameToast(true, false, true));
        Assert.Equal(GameToastHandling.Leave, Handling.Popup(false, true));
        Assert.Equal(GameToastHandling.HistoryOnly, Handling.Popup(true, false));
        Assert.Equal(GameToastHandling.Replace, Handling.Popup(true, true));
    }

    [Fact]
    public void NoticeRouteRaisesKeepsOrLeavesTheGameShowing()
    {
        var note = new Note("Game", "t", null, NoteKind.Info);
        var leave = new Out(true);
        // Leave makes no calls and the game keeps showing. Replace hides the game only when Raise
        // succeeds. If Raise is refused, the note is kept and the game shows. HistoryOnly keeps
        // the note and the game shows.
        Assert.True(NoticeRoute.IsGameShowing(GameToastHandling.Leave, note, null, leave));
        Assert.Empty(leave.Calls);
        var raised = new Out(true);
        Assert.False(NoticeRoute.IsGameShowing(GameToastHandling.Replace, note, null, raised));
        Assert.Equal(["raise"], raised.Calls);
        var refused = new Out(false);
        Assert.True(NoticeRoute.IsGameShowing(GameToastHandling.Replace, note, null, refused));
        Assert.Equal(["raise", "keep"], refused.Calls);
        var kept = new Out(true);
        Assert.True(NoticeRoute.IsGameShowing(GameToastHandling.HistoryOnly, note, null, kept));
        Assert.Equal(["keep"], kept.Calls);
    }

    [Fact]
    public void RowClickPrefersThePopupThenTheToast()
    {
        var entry = new HistoryEntry(1, 1, new Note("Game", "t", null, NoteKind.Info), 1, default, default, null, null) { ToastId = 4, HasToastAction = true };
        // A row with a toast and a toast action clicks through to that toast. A Reopen takes
        // precedence and clicks to the popup. Without an action, or with no row at all, a click
        // does nothing.
        Assert.Equal(new RowClick.Toast(4), RowClick.For(entry));
        Assert.IsType<RowClick.Popup>(RowClick.For(entry with { Reopen = new Reopen.Wave(1, 2, 3, 4, "") }));
        Assert.IsType<RowClick.Nothing>(RowClick.For(entry with { HasToastAction = false }));
        Assert.IsType<RowClick.Nothing>(RowClick.For(null));
        Assert.True(ItemPopup.IsFull("newDish") && !ItemPopup.IsFull("summary") && !ItemPopup.IsFull(null));
    }
}

public sealed class NoteTextsTests
{
    [Fact]
    public void TitlesAndBodiesFollowTheirRules()
    {
        var words = new Words(false);
        // newDish gives its own title even with a bumper of 3. A modal uses the bumper, and with
        // bumper 0 it falls back to "Items received".
        Assert.Equal("First time cooked", NoteTexts.Items(words, new Reopen.Items([new(1, 1)], null, 3, 0, "newDish", "")).Title);
        Assert.Equal("Bumper harvest x3", NoteTexts.Items(words, new Reopen.Items([new(1, 1)], null, 3, 0, "modal", "")).Title);
        Assert.Equal("Items received", NoteTexts.Items(words, new Reopen.Items([new(1, 1)], null, 0, 0, "modal", "")).Title);
        var skill = NoteTexts.Skill(words, new Reopen.Skill(new Dictionary<string, string> { ["SystemName"] = "Cooking" }));
        // When SystemName is the only value, the title has no level and the body is null.
        Assert.Equal(("Skill up Cooking", null), (skill.Title, skill.Body));
        // Nine stacks show six and then "+3 more".
        Assert.Equal("item1 x1, item2 x1, item3 x1, item4 x1, item5 x1, item6 x1, +3 more",
            NoteTexts.ItemLines(words, Enumerable.Range(1, 9).Select(id => new ItemStack(id, 1)).ToList()));
        // If the description is empty once its markup is stripped, the default wish sentence is
        // used.
        Assert.Equal("Finally did what you always wanted to do.", NoteTexts.Wish(words, new Reopen.Wish(0, 0, 0, 0, 0), " <i></i> ").Body);
        Assert.Null(NoteTexts.PopText(false, "<b> </b>"));
        Assert.Equal("a b", NoteTexts.Plain(" a <b>\n  b</b>"));
        // Fill replaces {0}, turns a null {1} into an empty string, and leaves {name} as it is.
        Assert.Equal("1 {name} ", NoteTexts.Fill("{0} {name} {1}", "1", null));
        Assert.Equal("#7", NoteTexts.ItemName(new Words(false, known: false), 7));
        Assert.Equal("篮子回来了", NoteTexts.BasketBack(true).Title);
    }
}

public sealed class HistoryFileTests
{
    [Fact]
    public void HistoryJsonRoundTripsEveryFieldButTheToastId()
    {
        var at = new DateTime(2026, 3, 4, 5, 6, 7, 891, DateTimeKind.Utc).AddTicks(3);
        HistoryEntry Entry(long seq, Reopen reopen) =>
            new(seq, seq + 10, new Note("Game", "t" + seq, seq % 2 == 0 ? null : "body", NoteKind.Warning), 2, at, at.AddHours(1), seq % 2 == 0 ? null : new GameStamp(4, 23), reopen)
            { ToastId = 99, HasToastAction = true, Icon = seq % 2 == 0 ? null : "icons/x.png", ReadMark = seq };
        var entries = new List<HistoryEntry>
        {
            Entry(1, new Reopen.Wish(101, 5, 20, 3001, 2)),
            Entry(2, new Reopen.Items([new(101, 3), new(205, 1)], null, 2, 1, "modal", null)),
            Entry(3, new Reopen.Items([new(101, 3)], [4, 5], 0, 0, "newDish", "d")),
            Entry(4, new Reopen.Wave(3, 40, 2, 1, null)),
            Entry(5, new Reopen.Skill(new Dictionary<string, string> { ["NewLevel"] = "3", ["SystemName"] = "烹饪" })),
            Entry(6, null),
        };
        // Six entries cover every Reopen kind plus none, and alternate null and set bodies, stamps
        // and icons. Everything comes back equal except ToastId, which is not written and returns
        // as 0. The added ticks check that time survives below the millisecond.
        var back = HistoryJson.Read(HistoryJson.Write(new HistorySnapshot(17, 12, entries)));
        Assert.Equal((17L, 12L), (back.Next, back.SeenMark));
        Assert.Equal(entries.Select(entry => entry with { ToastId = 0 }), back.Entries);
        Assert.Equal("warning", HistoryJson.KindName(NoteKind.Warning));
    }

    [Fact]
    public void LedgerFollowsSavesAbsorbsAndThrottlesWrites()
    {
        var folder = Directory.CreateTempSubdirectory("ledger").FullName;
        var files = new HistoryFiles(folder);
        var lines = new List<string>();
        var ledger = new Ledger(files, lines.Add);
        var note = new Note("Game", "loose", null, NoteKind.Info);
        // With no save followed, a record leaves Current null. The next Follow takes the loose
        // note into save A.
        ledger.RecordLocal(note, DateTime.UtcNow, null, null);
        Assert.Null(ledger.Current);
        ledger.Follow(true, "A", 0);
        Assert.Equal("loose", Assert.Single(ledger.Current.Entries).Content.Title);
        ledger.Flush(0);
        ledger.RecordLocal(note with { Title = "second" }, DateTime.UtcNow, null, null);
        // The flush at 1 s, right after the one at 0, does not write, so A.json still lacks
        // "second" once pending writes settle.
        ledger.Flush(1);
        files.Settle(TimeSpan.FromSeconds(5));
        Assert.DoesNotContain("second", File.ReadAllText(Path.Combine(folder, "A.json")));
        var revision = ledger.Revision;
        // Following another save changes Revision and starts it empty. Following with false drops
        // Current to null. Returning to A brings "second" back ahead of "loose".
        ledger.Follow(true, "B", 1.5);
        Assert.NotEqual(revision, ledger.Revision);
        Assert.Empty(ledger.Current.Entries);
        ledger.Follow(false, "B", 2);
        Assert.Null(ledger.Current);
        ledger.Follow(true, "A", 2.5);
        Assert.Equal(["second", "loose"], ledger.Current.Entries.Select(entry => entry.Content.Title));

        // A file holding only "next" can't be read as history. It loads empty, is logged as
        // unreadable and is moved away from C.json.
        File.WriteAllText(Path.Combine(folder, "C.json"), "{\"next\":1}");
        ledger.Follow(true, "C", 3);
        Assert.Empty(ledger.Current.Entries);
        Assert.Contains(lines, line => line.Contains("C.json could not be read"));
        Assert.False(File.Exists(Path.Combine(folder, "C.json")));
    }
}

/// <summary>The game's words with nothing but item names behind them.</summary>
internal sealed class Words(bool isChinese, bool known = true) : IViewWords
{
    public bool IsChinese { get; } = isChinese;

    /// <summary>
    /// Constant returns null for every id, so the texts these tests check are built without any of
    /// the game's constants.
    /// </summary>
    public string Constant(string id) => null;

    /// <summary>
    /// With known false, ItemName is null, and NoteTexts.ItemName then shows "#" plus the id, as in
    /// "#7".
    /// </summary>
    public string ItemName(int configId) => known ? "item" + configId : null;

    public string ItemIcon(int configId) => null;

    public string BuffName(int buffId) => null;
}
