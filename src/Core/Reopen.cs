/*
 * Detail payloads held by value: Wish and Wave keep generated record equality, while Items and
 * Skill override Equals and GetHashCode so their collections compare by content.
 */
using System.Linq;

namespace Notifications.Core;

/// <summary>What a notice keeps of its popup, so the popup can be opened again.</summary>
public abstract record Reopen
{
    /// <summary>
    /// Private, so only the nested records can derive from Reopen.
    /// </summary>
    private Reopen()
    {
    }

    public sealed record Wish(
        int ItemConfigId,
        int FaithValue,
        int SurvivalValue,
        int BuffId,
        int WishPoolId) : Reopen;

    // Equality is written out, so the lists compare item by item rather than by reference.
    public sealed record Items(
        IReadOnlyList<ItemStack> Stacks,
        IReadOnlyList<int> Kinds,
        int BumperCount,
        int SuperCount,
        string Presentation,
        string Desc) : Reopen
    {
        /// <summary>
        /// Stacks and Kinds must match item by item, in the same order.
        /// </summary>
        public bool Equals(Items? other)
            => other is not null
            && Stacks.SequenceEqual(other.Stacks)
            && SameKinds(Kinds, other.Kinds)
            && BumperCount == other.BumperCount
            && SuperCount == other.SuperCount
            && Presentation == other.Presentation
            && Desc == other.Desc;

        /// <summary>
        /// Hashes only the stack count and the scalar fields, so any two Items that Equals accepts
        /// get the same hash.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Stacks.Count, BumperCount, SuperCount, Presentation, Desc);

        /// <summary>
        /// Two null lists match; a null list against a non-null one does not.
        /// </summary>
        private static bool SameKinds(IReadOnlyList<int>? left, IReadOnlyList<int>? right)
            => left is null || right is null ? ReferenceEquals(left, right) : left.SequenceEqual(right);
    }

    public sealed record Wave(
        int WaveIndex,
        int KillCount,
        int DeviceDamage,
        int StructureDamage,
        string RewardText) : Reopen;

    /// <summary>The skill card's fields, by name.</summary>
    public sealed record Skill(IReadOnlyDictionary<string, string> Fields) : Reopen
    {
        // Equality is written out, since the record's own Equals compares the dictionary by reference.
        public bool Equals(Skill? other)
            => other is not null
            && Fields.Count == other.Fields.Count
            && Fields.All(field => other.Fields.TryGetValue(field.Key, out var otherValue) && otherValue == field.Value);
        /// <summary>
        /// Equals ignores key order, so the hash uses only the count, which equal dictionaries
        /// always share.
        /// </summary>
        public override int GetHashCode() => Fields.Count;
    }
}
