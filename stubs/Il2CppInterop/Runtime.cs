// Stand-in for the Il2CppInterop runtime (no IL2CPP domain here): managed objects with a unique Pointer, plain casts, array wrappers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long nextPointer = 0x10000;
        // Weak so the table does not keep garbage alive; looked up by `new Il2CppSystem.Array(ptr)`.
        static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> table = new();
        static int sinceSweep;

        IntPtr pointer;
        public IntPtr Pointer => pointer;

        public Il2CppObjectBase() => Register();

        // Also used when the engine clones an object, so the clone gets its own pointer.
        internal void Register()
        {
            lock (table)
            {
                pointer = new IntPtr(nextPointer += 16);
                table[pointer] = new WeakReference<Il2CppObjectBase>(this);
                if (++sinceSweep > 8192) Sweep();
            }
        }

        // The pointer an interop wrapper is built over; a fresh one if the pointer is unknown.
        public Il2CppObjectBase(IntPtr pointer) : this() { }

        static void Sweep()
        {
            sinceSweep = 0;
            var dead = new List<IntPtr>();
            foreach (var kv in table) if (!kv.Value.TryGetTarget(out _)) dead.Add(kv.Key);
            foreach (var p in dead) table.Remove(p);
        }

        internal static Il2CppObjectBase FromPointer(IntPtr pointer)
        {
            lock (table) return table.TryGetValue(pointer, out var w) && w.TryGetTarget(out var o) ? o : null;
        }

        public T Cast<T>() where T : class
            => this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");

        public T TryCast<T>() where T : class => this as T;

        public Il2CppSystem.Type GetIl2CppType() => Il2CppSystem.Type.From(GetType());
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using Il2CppInterop.Runtime.InteropTypes;

    internal interface IManagedArray { System.Array ManagedArray { get; } }

    /// Wraps a managed array; the wrapper is found again through its Pointer.
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>, IManagedArray
    {
        internal T[] items;
        protected Il2CppArrayBase(T[] arr) { items = arr ?? System.Array.Empty<T>(); }
        public int Length => items.Length;
        public int Count => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        /// The managed array behind the wrapper (what the interop layer would copy out).
        System.Array IManagedArray.ManagedArray => items;
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] arr) : base(arr) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] arr) => arr == null ? null : new Il2CppReferenceArray<T>(arr);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] arr) : base(arr) { }
        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new Il2CppStructArray<T>(arr);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// Records the managed types the mod injects into the (absent) IL2CPP domain.
    public static class ClassInjector
    {
        static readonly HashSet<Type> registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class { lock (registered) registered.Add(typeof(T)); }

        // The managed base constructor assigns the object's pointer, so no native allocation is handed in.
        public static IntPtr DerivedConstructorPointer<T>() where T : class => IntPtr.Zero;

        /// As in the real injector, a derived class must have been registered before one is constructed.
        public static void DerivedConstructorBody(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase objectBase)
        {
            lock (registered)
                if (!registered.Contains(objectBase.GetType()))
                    throw new InvalidOperationException($"Type {objectBase.GetType().FullName} is not registered in il2cpp");
        }
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    /// Marks members the injector must not expose to IL2CPP; nothing to do without a domain.
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}
