/*
 * Decides from plain values whether a drone unload hands cargo to the player, turns the cargo JSON
 * into item stacks, and compares those stacks with what a popup shows. HandsOver gates the
 * handover. Parse builds the stacks that DroneAwait keeps. Covers and IsExactly are the two tests
 * DroneAwait.Claim uses to pair a popup with a waiting cargo. Nothing here touches game objects.
 */
using System.Text.Json;

namespace Notifications.Core;

/// <summary>
/// The pure half of the drone-delivery toast: what the cargo is, when the game hands it to the
/// player, and whether a delivery popup shows what was flown out. The drone data object is
/// read by the hook, not here, so `HandsOver`, `Parse` and `Covers` are the whole decision.
/// </summary>
public static class DroneCargo
{
    /// <summary>
    /// True when the unload hands cargo to the player: the store is not trade-locked, the trip is
    /// busy, it is not a charity trip, and there is cargo.
    /// </summary>
    public static bool HandsOver(bool isTradeLocked, bool isTripBusy, bool isCharity, string cargoJson) => !isTradeLocked && isTripBusy && !isCharity && !string.IsNullOrEmpty(cargoJson);

    /// <summary>
    /// The cargo as stacks, counts added across rows, in the order ids first appear. Only positive
    /// ids and positive counts are kept; anything that is not a JSON object gives no stacks.
    /// </summary>
    public static IReadOnlyList<ItemStack> Parse(string cargoJson)
    {
        // Bad text gives an empty list, never an exception, so the calling hook needs no guard of
        // its own.
        try
        {
            // Null is parsed as empty text, which is not valid JSON and ends in the catch below.
            using var document = JsonDocument.Parse(cargoJson ?? "");
            // A root array, number or string gives no stacks rather than an error.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return [];
            // The dictionary adds up counts, and the list keeps first-seen order. Duplicate names
            // in the object are summed: {"5":2,"3":1,"5":4} gives [(5,6),(3,1)].
            var counts = new Dictionary<int, int>();
            var order = new List<int>();
            foreach (var row in document.RootElement.EnumerateObject())
                if (int.TryParse(row.Name, out var configId) && configId > 0 && row.Value.TryGetInt32(out var count) && count > 0)
                {
                    // Names like "abc", "0" or "-4" are skipped above. A non-numeric value makes
                    // TryGetInt32 throw InvalidOperationException, which drops the whole cargo.
                    if (!counts.ContainsKey(configId)) order.Add(configId);
                    counts[configId] = counts.TryGetValue(configId, out var before) ? before + count : count;
                }
            return order.Select(id => new ItemStack(id, counts[id])).ToList();
        }
        catch (Exception exc) when (exc is JsonException or InvalidOperationException) { return []; }
    }

    /// <summary>
    /// True when the popup shows something and everything it shows was in the cargo: no id the
    /// cargo did not carry and no count above what the cargo held.
    /// </summary>
    public static bool Covers(IReadOnlyList<ItemStack> cargo, IReadOnlyList<ItemStack> shown)
    {
        // An empty popup is never covered, so IsExactly is also false whenever either side is
        // empty.
        if (shown.Count == 0) return false;
        var need = new Dictionary<int, int>();
        // Repeated ids in the cargo are pooled into one allowance per id.
        foreach (var stack in cargo) need[stack.ConfigId] = need.TryGetValue(stack.ConfigId, out var before) ? before + stack.Count : stack.Count;
        foreach (var stack in shown)
        {
            // Each shown stack uses up part of that allowance. With cargo (5,6) and shown
            // (5,4),(5,3), the first leaves 2 and the second asks for 3, so the result is false.
            if (!need.TryGetValue(stack.ConfigId, out var left) || stack.Count > left) return false;
            need[stack.ConfigId] = left - stack.Count;
        }
        return true;
    }

    /// <summary>True when the popup is the cargo and nothing else, in both directions.</summary>
    public static bool IsExactly(IReadOnlyList<ItemStack> cargo, IReadOnlyList<ItemStack> shown) => Covers(cargo, shown) && Covers(shown, cargo);
}
