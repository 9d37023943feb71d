/*
 * Runs once per frame from Tick. It first drains the page's messages into the ledger, the desk or
 * the sync state. It then asks PhoneSync for the next step, given the time and the ledger's
 * revision. Install sends the embedded script together with the full list, Update sends only the
 * list, and Probe checks that the script is still on the page. A page that lost the script answers
 * the probe with a noscript message, which feeds back into the sync. Every send goes through Run,
 * which tells the sync when the web view is missing or the call throws.
 */
using GameCore.HotUpdate.ReduxUI;
using Vuplex.WebView;
using Notifications.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Notifications.Adapters;

/// <summary>
/// The phone app's list, drawn into the game's own web view: installs the page
/// script, keeps the list in step with the ledger, and carries the page's
/// messages back to the ledger and the notice desk.
/// </summary>
internal sealed class PhoneApp
{
    private const string ScriptResource = "Notifications.notifications.js";

    private readonly Ledger _ledger;
    private readonly NoticeDesk _desk;
    private readonly Action<string> _log;
    /// <summary>
    /// Null until Script first reads the resource, then cached.
    /// </summary>
    private string _script;
    private readonly PhoneSync _sync = new PhoneSync();
    private readonly PhoneList _list = new PhoneList();
    /// <summary>
    /// Kinds already logged by LogOnce, so a repeating diag or unknown message logs once per
    /// prefix.
    /// </summary>
    private readonly HashSet<string> _reported = new HashSet<string>();

    public PhoneApp(Ledger ledger, NoticeDesk desk, Action<string> log)
    {
        _ledger = ledger;
        _desk = desk;
        _log = log;
    }

    /// <summary>
    /// Drains what the page said, then installs the script, updates the list or
    /// checks that the script is still there, as the sync decides.
    /// </summary>
    public void Tick(double now)
    {
        // Messages are handled before the sync step, so a Resync or NoScript received this frame
        // shapes the step taken in the same frame.
        while (PageMessages.TryTake(out PageMessage message))
        {
            Handle(message);
        }

        switch (_sync.Next(now, _ledger.Revision))
        {
            case PhoneStep.Install:
                _list.Forget();
                Run(PageCalls.Install(Script(), View()), now);
                break;

            case PhoneStep.Update:
                Run(PageCalls.Set(View()), now);
                break;

            case PhoneStep.Probe:
                // A page without the script says so.
                Run(PageCalls.Probe, now);
                break;
        }
    }

    private void Handle(PageMessage message)
    {
        switch (message)
        {
            case PageMessage.Open open:
                _desk.OpenRow(open.Seq);
                break;

            case PageMessage.Seen seen:
                _ledger.MarkSeen(seen.Mark);
                break;

            case PageMessage.Read read:
                _ledger.MarkRead(read.Seq);
                break;

            case PageMessage.Clear cleared:
                _ledger.Clear(cleared.Mark);
                break;

            case PageMessage.NoScript:
                _sync.ScriptMissing();
                break;

            case PageMessage.Resync:
                _list.Forget();
                _sync.Resend();
                break;

            case PageMessage.Diag diag:
                // Example: a diag "render:bad row" is logged under the key "diag:render", and
                // later diags with the same prefix are dropped.
                LogOnce("diag:" + Before(diag.Text, ':'), "phone app: " + diag.Text);
                break;

            case PageMessage.Unknown unknown:
                LogOnce("unknown:" + Before(unknown.Text, '|'), "phone app sent a message this version does not know: " + unknown.Text);
                break;
        }
    }

    /// <summary>
    /// The list's JSON for the page, named in the game's language.
    /// </summary>
    private string View()
    {
        History? history = _ledger.Current;
        // A new GameWords is made for each view, so the language is read again every time the list
        // is built.
        GameWords words = new GameWords(WebIcons.Shared(_log));
        GameStamp? stamp = GameState.Stamp();
        // Day is null when the game gives no stamp.
        int? day = stamp is null ? null : stamp.Value.Day;
        return _list.Json(history, words, day);
    }

    private void Run(string javaScript, double now)
    {
        IWebView webView = GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer()?.canvasWebViewPrefab?.WebView;
        if (webView is null)
        {
            // A missing web view is reported to the sync the same way as a call that throws.
            _sync.NotSent(now);
            return;
        }

        try
        {
            webView.ExecuteJavaScript(javaScript, null);
        }
        catch (Exception ex)
        {
            _sync.NotSent(now);
            LogOnce("run", "could not reach the phone page: " + ex.Message);
        }
    }

    private void LogOnce(string kind, string line)
    {
        if (_reported.Add(kind))
        {
            _log(line);
        }
    }

    private static string Before(string text, char mark)
    {
        int point = text.IndexOf(mark);
        // Example: Before("a|b|c", '|') is "a"; with no mark present, the whole text comes back.
        return point < 0 ? text : text.Substring(0, point);
    }

    /// <summary>
    /// The page script, embedded in this assembly and read once.
    /// </summary>
    private string Script()
    {
        if (_script is not null)
        {
            return _script;
        }

        // A missing resource throws out of Tick, where NoteTicker's Report catches it; the cache
        // stays empty, so the read is tried again at the next install.
        Assembly assembly = typeof(PhoneApp).Assembly;
        using Stream stream = assembly.GetManifestResourceStream(ScriptResource)
            ?? throw new InvalidOperationException(ScriptResource + " is not embedded");
        using StreamReader reader = new StreamReader(stream);
        return _script = reader.ReadToEnd();
    }
}
