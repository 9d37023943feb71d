/*
 * Reopener's native half: the game's own list of (item id, count) pairs for a received-items popup,
 * and the check that the list in native memory holds exactly the stacks before the popup opens.
 */
using System.Runtime.InteropServices;
using Notifications.Core;
using Pairs = Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.KeyValuePair<int, int>>;

namespace Notifications.Adapters;

internal static partial class Reopener
{
    /// <summary>The game's native list of (item id, count), in the stacks' order.</summary>
    private static Pairs GameItems(IReadOnlyList<ItemStack> stacks)
    {
        var list = new Pairs();
        foreach (var stack in stacks)
        {
            list.Add(new Il2CppSystem.Collections.Generic.KeyValuePair<int, int>(stack.ConfigId, stack.Count));
        }

        return list;
    }

    /// <summary>
    /// Null when the list, read back from native memory, holds exactly the stacks; else a short
    /// reason. The array's elements start four pointer sizes in, PairSize bytes each.
    /// </summary>
    private static string Mismatch(Pairs list, IReadOnlyList<ItemStack> stacks)
    {
        IntPtr items = Marshal.ReadIntPtr(list.Pointer, ListField(list.Pointer, "_items"));
        int size = Marshal.ReadInt32(list.Pointer, ListField(list.Pointer, "_size"));
        if (size != stacks.Count)
        {
            return "the game's item list holds " + size + " stacks instead of " + stacks.Count;
        }

        for (var index = 0; index < size; index++)
        {
            int at = 4 * IntPtr.Size + index * PairSize;
            if (Marshal.ReadInt32(items, at) != stacks[index].ConfigId || Marshal.ReadInt32(items, at + 4) != stacks[index].Count)
            {
                return "the game's item list differs from the stacks at " + index;
            }
        }

        return null;
    }
}
