/*
 * Immutable pop-up notice record; Icon is optional and set by initializer.
 */
namespace Notifications.Core;

/// <summary>A toast as the toolkit raised it.</summary>
public sealed record ToastNote(
    long Id,
    Note Content,
    DateTime RaisedAtUtc,
    bool HasClickAction,
    bool IsMerge)
{
    public string? Icon { get; init; }
}
