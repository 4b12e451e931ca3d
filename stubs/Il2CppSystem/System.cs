// Stand-in for the IL2CPP mscorlib types (Il2CppSystem.*) the mod touches: thin managed equivalents.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        /// <summary>
        /// The pointer is passed on, but the base constructor ignores it and registers a fresh one,
        /// so Pointer differs from the argument, unlike Il2CppInterop, whose wrapper keeps the
        /// pointer it is given.
        /// </summary>
        public Object(IntPtr pointer) : base(pointer) { }
    }

    /// Wraps the managed System.Type the interop layer would map the class to.
    public class Type : Object
    {
        static readonly Dictionary<System.Type, Type> cache = new();
        internal System.Type ManagedType { get; }
        Type(System.Type t) { ManagedType = t; }
        public static Type From(System.Type t)
        {
            lock (cache) { if (!cache.TryGetValue(t, out var r)) cache[t] = r = new Type(t); return r; }
        }
        public string Name => ManagedType.Name;
        public string FullName => ManagedType.FullName;
    }

    /// An untyped view of an interop array, found again through its pointer.
    public class Array : Object
    {
        public System.Array Target { get; }
        public Array(IntPtr pointer) : base(pointer)
        {
            Target = (FromPointer(pointer) as Il2CppInterop.Runtime.InteropTypes.Arrays.IManagedArray)?.ManagedArray;
        }
    }

    public class Nullable<T> : Object where T : struct
    {
        public Nullable() { }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> items = new();
        public List() { }
        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public bool Contains(T item) => items.Contains(item);
        public void Clear() => items.Clear();
        public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => items.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
