namespace Notifications.Core;

/// <summary>
/// The one fact the basket toast rests on: the level's `ScheduledReturnCount` going down.
/// The count is read by the hook that calls this, not here.
/// </summary>
public static class BasketReturn
{
    /// <summary>True when something was scheduled and the count fell.</summary>
    public static bool CameBack(int scheduledBefore, int scheduledAfter) => scheduledBefore > 0 && scheduledAfter < scheduledBefore;
}
