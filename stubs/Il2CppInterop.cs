// Stand-in for Il2CppInterop, the interop layer between managed plug-ins and the game's IL2CPP objects;
// written from how src/ calls it. Objects here are plain managed objects with a made-up native pointer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;

        public Il2CppObjectBase() : this(Allocate()) { }

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
        }

        // non-zero and different for each object
        public IntPtr Pointer { get; }

        // true once the engine has destroyed the object
        public bool WasCollected { get; internal set; }

        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }

        internal static IntPtr Allocate()
        {
            return new IntPtr(Interlocked.Add(ref _nextPointer, 16));
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        public Il2CppArrayBase(T[] items)
        {
            _items = items;
        }

        public int Length => _items.Length;

        public T this[int index] => _items[index];

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] items) : base(items) { }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> _registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>()
        {
            if (!_registered.Add(typeof(T)))
                throw new InvalidOperationException($"type {typeof(T).FullName} is already registered");
        }

        // the engine knows its own and the game's types; a plug-in's type only once registered
        internal static bool IsKnown(Type type)
        {
            return type.Assembly == typeof(ClassInjector).Assembly || _registered.Contains(type);
        }
    }
}
