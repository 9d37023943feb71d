/*
 * Stand-in for the IL2CPP runtime and Il2CppInterop: the wrapped object base with its native
 * Pointer and TryCast, Il2CppType.Of, Il2CppSystem.Type, and Il2CppSystem's List and
 * KeyValuePair. A list lives in native memory as IL2CPP lays it out: the object's class pointer
 * first, then its fields at the offsets il2cpp_field_get_offset reports, and its array's elements
 * after an array header of four pointer sizes. Elements of a reference type are kept as handles.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _lastPointer = 0x1000;

        /// <summary>
        /// The pointer is only a counter value and addresses no memory, unlike Il2CppInterop, where
        /// it is the address of a live IL2CPP object; List replaces it with real memory.
        /// </summary>
        public Il2CppObjectBase() => Pointer = new IntPtr(Interlocked.Add(ref _lastPointer, 0x10));

        public IntPtr Pointer { get; protected set; }

        /// <summary>
        /// This is a managed as-cast, unlike Il2CppInterop, which checks the object's native class
        /// and returns a new wrapper.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        /// <summary>
        /// Wraps the managed type, unlike Il2CppInterop, which returns the IL2CPP runtime's own
        /// type object.
        /// </summary>
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }

    public static class IL2CPP
    {
        private static readonly Dictionary<(IntPtr Class, string Name), IntPtr> Fields = [];

        /// <summary>A native class with the named fields at their offsets; its field handles hold the offsets.</summary>
        internal static IntPtr NewClass(params (string Name, int Offset)[] fields)
        {
            var klass = Marshal.AllocHGlobal(IntPtr.Size);
            lock (Fields)
            {
                foreach (var (name, offset) in fields)
                {
                    var field = Marshal.AllocHGlobal(sizeof(int));
                    Marshal.WriteInt32(field, offset);
                    Fields[(klass, name)] = field;
                }
            }
            return klass;
        }

        public static IntPtr il2cpp_object_get_class(IntPtr obj) => Marshal.ReadIntPtr(obj);

        public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName)
        {
            lock (Fields) return Fields.TryGetValue((clazz, fieldName), out var field) ? field : IntPtr.Zero;
        }

        public static uint il2cpp_field_get_offset(IntPtr field) => (uint)Marshal.ReadInt32(field);
    }
}

namespace Il2CppSystem
{
    public sealed record Type(global::System.Type Managed);
}

namespace Il2CppSystem.Collections.Generic
{
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyValuePair<TKey, TValue>(TKey key, TValue value)
    {
        public TKey Key = key;
        public TValue Value = value;
    }

    public sealed unsafe class List<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private const int ItemsOffset = 16;
        private const int SizeOffset = 24;
        private static readonly int HeaderSize = 4 * IntPtr.Size;
        private static readonly bool IsHandle = RuntimeHelpers.IsReferenceOrContainsReferences<T>();
        private static readonly int ElementSize = IsHandle ? IntPtr.Size : Unsafe.SizeOf<T>();
        private static readonly IntPtr Class = IL2CPP.NewClass(("_items", ItemsOffset), ("_size", SizeOffset));
        private int _capacity = 4;

        public List()
        {
            Pointer = Marshal.AllocHGlobal(SizeOffset + 8);
            Marshal.WriteIntPtr(Pointer, Class);
            Marshal.WriteIntPtr(Pointer, ItemsOffset, NewArray(_capacity));
            Marshal.WriteInt32(Pointer, SizeOffset, 0);
        }

        public int Count => Marshal.ReadInt32(Pointer, SizeOffset);

        private IntPtr Items => Marshal.ReadIntPtr(Pointer, ItemsOffset);

        /// <summary>
        /// There is only a getter here, unlike Il2CppSystem's list, whose indexer can also set an
        /// element.
        /// </summary>
        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index));
                var at = (byte*)Items + HeaderSize + index * ElementSize;
                return IsHandle ? (T)GCHandle.FromIntPtr(*(IntPtr*)at).Target! : Unsafe.Read<T>(at);
            }
        }

        public void Add(T item)
        {
            var count = Count;
            if (count == _capacity)
            {
                var grown = NewArray(_capacity * 2);
                Buffer.MemoryCopy((byte*)Items + HeaderSize, (byte*)grown + HeaderSize, _capacity * 2 * ElementSize, count * ElementSize);
                Marshal.FreeHGlobal(Items);
                Marshal.WriteIntPtr(Pointer, ItemsOffset, grown);
                _capacity *= 2;
            }
            var at = (byte*)Items + HeaderSize + count * ElementSize;
            if (IsHandle) *(IntPtr*)at = GCHandle.ToIntPtr(GCHandle.Alloc(item));
            else Unsafe.Write(at, item);
            Marshal.WriteInt32(Pointer, SizeOffset, count + 1);
        }

        private static IntPtr NewArray(int capacity)
        {
            var array = Marshal.AllocHGlobal(HeaderSize + capacity * ElementSize);
            Marshal.WriteIntPtr(array, IntPtr.Zero);
            Marshal.WriteIntPtr(array, 3 * IntPtr.Size, new IntPtr(capacity));
            return array;
        }
    }
}
