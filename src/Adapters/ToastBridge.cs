/*
 * Builds a toast request from a note and its reopen, raises it through ExiledToolkit's Toasts and
 * records it in the Ledger when the raise is reported back. Between Show and OnRaised the reopen
 * waits in a ToastWait keyed by toast ID, and OnRaised takes it out and records it with a game
 * state stamp. A reopen attached later goes to the waiting entry if it is still there, otherwise
 * to the ledger. AreShown reads the Toolkit's own setting only once.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;
using Notifications.Core;
using System;
using System.Linq;

namespace Notifications.Adapters;

// Raises this plugin's toasts through ExiledToolkit and records each one once it is raised.
internal sealed class ToastBridge
{
    private const string ToolkitGuid = "com.dev.survivallog.exiledtoolkit";

    private readonly Ledger _ledger;
    private readonly Action<string> _log;
    private ConfigEntry<bool> _toastsShown;
    /// <summary>
    /// Set on the first lookup even when that lookup found nothing, so a missing setting is looked
    /// for only once.
    /// </summary>
    private bool _hasLookedForSetting;
    private readonly ToastWait _waiting = new();

    public ToastBridge(Ledger ledger, Action<string> log)
    {
        _ledger = ledger;
        _log = log;
    }

    // Zero when no toast was raised.
    public long Show(Note note, Reopen reopen, Action onClick)
    {
        // The click handler is added to the built request with a with expression, so Request never
        // deals with it.
        var id = Toasts.Show(Request(note, reopen) with { OnClick = onClick });
        if (id.IsNone)
        {
            return 0;
        }

        // Held until OnRaised takes it, so the recorded toast carries its reopen.
        _waiting.Add(id.Value, reopen, DateTime.UtcNow);
        return id.Value;
    }

    // Gives a received-items toast its contents: the entries it names and the image of each. A wish
    // toast gets the image of the item it granted.
    private ToastRequest Request(Note note, Reopen reopen)
    {
        var request = new ToastRequest(note.Source, note.Title)
        {
            Body = note.Body,
            Kind = KindOf(note.Kind),
        };

        // Only a grant with at least one stack gets a card: 30 stacks, for example, put the first
        // 12 on it. The first stack's image becomes the toast's icon, and a description that is
        // empty once made plain leaves the body null.
        if (reopen is Reopen.Items items && items.Stacks is { Count: > 0 })
        {
            var words = new GameWords(WebIcons.Shared(_log));
            // A toast keeps only what its card can show, so a drop of a thousand items does not put
            // a thousand images on screen.
            var shown = items.Stacks.Take(12).Select(stack => new ToastItem(NoteTexts.ItemName(words, stack.ConfigId))
            {
                Icon = words.ItemIcon(stack.ConfigId),
                Count = stack.Count,
            }).ToList();

            // The game's own description of the grant takes the place of the body.
            return request with
            {
                Body = NoteTexts.Plain(items.Desc) is { Length: > 0 } summary ? summary : null,
                Items = shown,
                Icon = shown[0].Icon,
            };
        }

        // Only a positive item ID gets an image.
        if (reopen is Reopen.Wish wish && wish.ItemConfigId > 0)
        {
            return request with { Icon = new GameWords(WebIcons.Shared(_log)).ItemIcon(wish.ItemConfigId) };
        }

        return request;
    }

    public void Attach(long toastId, Reopen reopen)
    {
        // When no waiting toast takes the reopen, it is added to the ledger's record of that ID
        // instead.
        if (!_waiting.Attach(toastId, reopen))
        {
            _ledger.Attach(toastId, reopen);
        }
    }

    public void OnRaised(ToastRecord record)
    {
        var id = record.Id.Value;
        var reopen = _waiting.Take(id);
        _ledger.Record(new ToastNote(id,
        new(record.Source, record.Title, record.Body, KindOf(record.Kind)),
        record.RaisedAtUtc, record.HasClickAction, record.IsMerge) { Icon = record.Icon }, GameState.Stamp(), reopen);
    }

    public bool AreShown()
    {
        if (!_hasLookedForSetting)
        {
            _hasLookedForSetting = true;
            _toastsShown = FindToastsSetting();
        }

        return _toastsShown?.Value ?? true;
    }

    // The Toolkit's own switch for its toasts. Null when that cannot be read, in which case toasts
    // count as shown.
    private ConfigEntry<bool> FindToastsSetting()
    {
        try
        {
            // The Toolkit must be loaded under its GUID, its instance must be a BasePlugin, and
            // its config must hold a bool entry Enabled in section Toasts. Failing any of these
            // falls through to the not-found log.
            if (IL2CPPChainloader.Instance.Plugins.TryGetValue(ToolkitGuid, out var info) && info.Instance is BasePlugin toolkit
                && toolkit.Config.TryGetEntry("Toasts", "Enabled", out ConfigEntry<bool> entry))
            {
                return entry;
            }
        }
        catch (Exception ex)
        {
            _log("could not read whether the Toolkit shows toasts, so they count as shown: " + ex.Message);
            return null;
        }

        _log("the Toolkit's Toasts/Enabled setting was not found, so toasts count as shown");
        return null;
    }

    /// <summary>
    /// Any kind without its own case maps to Info, here and in the reverse map below.
    /// </summary>
    private static ToastKind KindOf(NoteKind kind) => kind switch
    {
        NoteKind.Success => ToastKind.Success,
        NoteKind.Warning => ToastKind.Warning,
        NoteKind.Error => ToastKind.Error,
        _ => ToastKind.Info,
    };

    private static NoteKind KindOf(ToastKind kind) => kind switch
    {
        ToastKind.Success => NoteKind.Success,
        ToastKind.Warning => NoteKind.Warning,
        ToastKind.Error => NoteKind.Error,
        _ => NoteKind.Info,
    };
}
