/*
 * Links the game's popup reopen values to notice kinds and gives each kind the name log lines use,
 * while All lists every kind for callers that go through them.
 */
using System;
using System.Collections.Generic;

namespace Notifications.Core;

/// <summary>
/// Of, All and Name cover the same four kinds, Wish, Items, Wave and Skill, in the same order; any
/// other enum value makes Of or Name throw ArgumentOutOfRangeException.
/// </summary>
public static class PopupKinds
{
    /// <summary>The kind a report of this reopen is made into.</summary>
    public static PopupKind Of(Reopen reopen) => reopen switch
    {
        Reopen.Wish => PopupKind.Wish,
        Reopen.Items => PopupKind.Items,
        Reopen.Wave => PopupKind.Wave,
        Reopen.Skill => PopupKind.Skill,
        _ => throw new ArgumentOutOfRangeException(nameof(reopen), reopen, "a popup with no kind"),
    };

    /// <summary>
    /// Every kind, in order.
    /// </summary>
    public static IReadOnlyList<PopupKind> All { get; } =
        new[] { PopupKind.Wish, PopupKind.Items, PopupKind.Wave, PopupKind.Skill };

    /// <summary>The kind, as a log line names it.</summary>
    public static string Name(PopupKind kind) => kind switch
    {
        PopupKind.Wish => "wish popup",
        PopupKind.Items => "received-items popup",
        PopupKind.Wave => "zombie wave report",
        PopupKind.Skill => "skill level-up popup",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };
}
