/*
 * Holds handed-over drone cargo until the unload popup it leads to turns up, or until its deadline
 * passes. Expect adds an Arrival due at now plus WaitSeconds. Claim pairs a popup with one waiting
 * Arrival using the DroneCargo tests and takes that Arrival out of the set. GiveUp takes it out
 * for good and hands back whatever popup it got. Time is a seconds value the caller supplies, and
 * stale entries are pruned only when Expect or Claim runs.
 */
namespace Notifications.Core;

/// <summary>
/// The set of drone cargo being waited on between the handover and the popup it leads to. Kept
/// rather than one slot because a second drone can come home while the first one is still waiting.
/// </summary>
public sealed class DroneAwait
{
    /// <summary>An entry's own deadline, in seconds.</summary>
    public const double WaitSeconds = 30;

    /// <summary>
    /// Kept in arrival order, so when several cargoes match equally the earliest one wins.
    /// </summary>
    readonly List<Arrival> _arrivals = [];

    /// <summary>
    /// Remembers a freshly handed-over cargo. Old entries are dropped first, so the set never grows
    /// past the cargoes still within their deadline.
    /// </summary>
    public Arrival Expect(IReadOnlyList<ItemStack> cargo, double now)
    {
        // An entry whose deadline equals now is still kept; only entries strictly past their
        // deadline go.
        _arrivals.RemoveAll(arrival => arrival.Until < now);
        var arrival = new Arrival(cargo, now + WaitSeconds);
        _arrivals.Add(arrival);
        return arrival;
    }

    /// <summary>
    /// Matches a popup to a waiting cargo. The popup's description has to be the unload's; a cargo
    /// the popup shows exactly is preferred over the first one that covers it. The matched cargo
    /// stops waiting and carries the popup.
    /// </summary>
    public Arrival? Claim(Reopen.Items popup, string unloadDesc, double now)
    {
        _arrivals.RemoveAll(arrival => arrival.Until < now);
        // Both descriptions pass through NoteTexts.Plain before comparing. An empty unload
        // description never matches, so no popup is claimed without one.
        if (string.IsNullOrEmpty(unloadDesc) || NoteTexts.Plain(popup.Desc) != NoteTexts.Plain(unloadDesc)) return null;
        // Exact matches are searched first across all waiting cargoes. With cargo A (5,2),(3,1)
        // waiting before cargo B (5,2), a popup showing (5,2) goes to B, because A only covers it.
        var arrival = _arrivals.Find(waiting => DroneCargo.IsExactly(waiting.Cargo, popup.Stacks))
                   ?? _arrivals.Find(waiting => DroneCargo.Covers(waiting.Cargo, popup.Stacks));
        if (arrival == null) return null;
        _arrivals.Remove(arrival);
        arrival.Popup = popup;
        return arrival;
    }

    /// <summary>Stops waiting for a cargo and returns the popup it claimed, if any.</summary>
    public Reopen.Items GiveUp(Arrival arrival)
    {
        // Works whether or not Claim has already taken the arrival out of the set; removing a
        // missing item changes nothing.
        _arrivals.Remove(arrival);
        return arrival.Popup;
    }

    /// <summary>
    /// One drone's cargo while it waits. `ToastId` is what the toast bridge raised for the cargo,
    /// zero until it has; `Popup` is the popup that ended the wait.
    /// </summary>
    public sealed class Arrival(IReadOnlyList<ItemStack> cargo, double until)
    {
        public IReadOnlyList<ItemStack> Cargo { get; } = cargo;
        public double Until { get; } = until;
        public long ToastId { get; set; }
        public Reopen.Items? Popup { get; set; }
    }
}
