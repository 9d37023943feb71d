/*
 * Immutable pop-up notice record; Icon is optional and set by initializer.
 */
namespace Notifications.Core;

/// 氣泡實體。
public sealed record ToastNote(
    long Id,
    global::Note Content,
    DateTime RaisedAtUtc,
    bool HasClickAction,
    bool IsMerge)
{
    public string? Icon { get; init; }
}
