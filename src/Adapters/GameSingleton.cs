/*
 * Returns a game singleton only when its instance already exists, so reading never creates one.
 */
using GameCore.HotUpdate;

namespace Notifications.Adapters;

/// <summary>
/// Reads a game singleton without creating it.
/// </summary>
internal static class GameSingleton
{
    public static T? Existing<T>() where T : BaseSingleton<T>, new() =>
        BaseSingleton<T>.IsInstanceCreated ? BaseSingleton<T>.Instance : null;
}
