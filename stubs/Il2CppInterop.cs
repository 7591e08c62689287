// Stand-in for Il2CppInterop and Il2CppSystem, the game's bridge between managed proxies and its
// native objects. Here every proxy's Pointer simply names its object, and the arrays are managed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long _last;

        protected Il2CppObjectBase() => Pointer = (IntPtr)Interlocked.Increment(ref _last);

        /// <summary>A second proxy over the object that the pointer names.</summary>
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        public IntPtr Pointer { get; }

        /// <summary>
        /// TryCast here is a plain managed cast, so a proxy created as a base type never casts to a
        /// derived one. In Il2CppInterop, the check goes by the native object's actual class and
        /// can return a new proxy of the asked type.
        /// </summary>
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        protected Il2CppArrayBase(T[] items) => _items = items;

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long length) : base(new T[length]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long length) : base(new T[length]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public Type GetIl2CppType() => new(GetType());
    }

    /// <summary>A type as the game names it: the proxy's namespace without its "Il2Cpp" prefix.</summary>
    public class Type
    {
        private readonly System.Type _type;

        public Type(System.Type type) => _type = type;

        public string Name => _type.Name;

        public string FullName
        {
            get
            {
                var ns = _type.Namespace ?? "";
                if (ns.StartsWith("Il2Cpp")) ns = ns.Substring("Il2Cpp".Length);
                return ns.Length > 0 ? ns + "." + _type.Name : _type.Name;
            }
        }

        public Type? BaseType =>
            _type.BaseType != null && _type.BaseType != typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)
                ? new Type(_type.BaseType)
                : null;
    }
}
