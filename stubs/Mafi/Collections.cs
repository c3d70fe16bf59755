// Stand-in for Captain of Industry (Mafi.Collections), written for MyAirshipMod.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Mafi.Collections
{
    public class Dict<TKey, TValue> : Dictionary<TKey, TValue> { }
}

namespace Mafi.Collections.ImmutableCollections
{
    public readonly struct ImmutableArray<T> : IReadOnlyList<T>
    {
        private readonly T[] m_items;
        internal ImmutableArray(T[] items) { m_items = items; }
        public static ImmutableArray<T> Empty => new ImmutableArray<T>(new T[0]);
        public int Length => m_items?.Length ?? 0;
        int IReadOnlyCollection<T>.Count => Length;
        public T this[int index] => m_items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_items ?? new T[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ImmutableArray
    {
        public static ImmutableArray<T> Create<T>(params T[] items) => new ImmutableArray<T>((T[])items.Clone());
        public static ImmutableArray<T> CreateRange<T>(IEnumerable<T> items) => new ImmutableArray<T>(items.ToArray());
    }
}
