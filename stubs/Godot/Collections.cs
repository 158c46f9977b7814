// Stand-in for the Godot engine (GodotSharp 4.4): Godot.Collections.Array and Dictionary.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Godot.Collections;

public sealed class Array : IList<Variant>
{
	internal readonly List<Variant> Items = new();
	public Array() { }
	public Array(IEnumerable<Variant> items) { Items.AddRange(items); }
	public Variant this[int index] { get => Items[index]; set => Items[index] = value; }
	public int Count => Items.Count;
	public bool IsReadOnly => false;
	public void Add(Variant item) => Items.Add(item);
	public void Clear() => Items.Clear();
	public bool Contains(Variant item) => Items.Any(v => Equals(v.Obj, item.Obj));
	public void CopyTo(Variant[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
	public int IndexOf(Variant item) => Items.FindIndex(v => Equals(v.Obj, item.Obj));
	public void Insert(int index, Variant item) => Items.Insert(index, item);
	public bool Remove(Variant item) { var i = IndexOf(item); if (i < 0) return false; Items.RemoveAt(i); return true; }
	public void RemoveAt(int index) => Items.RemoveAt(index);
	public IEnumerator<Variant> GetEnumerator() => Items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Array<T> : IList<T>, IReadOnlyList<T>
{
	readonly List<T> _items = new();
	public Array() { }
	public Array(IEnumerable<T> items) { _items.AddRange(items); }
	public T this[int index] { get => _items[index]; set => _items[index] = value; }
	public int Count => _items.Count;
	public bool IsReadOnly => false;
	public void Add(T item) => _items.Add(item);
	public void Clear() => _items.Clear();
	public bool Contains(T item) => _items.Contains(item);
	public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
	public int IndexOf(T item) => _items.IndexOf(item);
	public void Insert(int index, T item) => _items.Insert(index, item);
	public bool Remove(T item) => _items.Remove(item);
	public void RemoveAt(int index) => _items.RemoveAt(index);
	public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	/// <summary>
	/// The conversion builds a new untyped Array from copies of the items, so later changes on
	/// either side do not reach the other. In Godot the Variant refers to the same array.
	/// </summary>
	public static implicit operator Variant(Array<T> from) => Variant.From(new Array(from._items.Select(i => Variant.From((object)i))));
}

public sealed class Dictionary : IDictionary<Variant, Variant>
{
	readonly Dictionary<object, KeyValuePair<Variant, Variant>> _items = new();
	static object K(Variant key) => key.Obj ?? DBNull.Value;
	public Dictionary() { }
	public Variant this[Variant key]
	{
		get => _items.TryGetValue(K(key), out var kv) ? kv.Value : throw new KeyNotFoundException(key.ToString());
		set => _items[K(key)] = new(key, value);
	}
	public ICollection<Variant> Keys => _items.Values.Select(kv => kv.Key).ToList();
	public ICollection<Variant> Values => _items.Values.Select(kv => kv.Value).ToList();
	public int Count => _items.Count;
	public bool IsReadOnly => false;
	public void Add(Variant key, Variant value) => _items.Add(K(key), new(key, value));
	public void Add(KeyValuePair<Variant, Variant> item) => Add(item.Key, item.Value);
	public void Clear() => _items.Clear();
	public bool Contains(KeyValuePair<Variant, Variant> item) => ContainsKey(item.Key);
	public bool ContainsKey(Variant key) => _items.ContainsKey(K(key));
	public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) => _items.Values.CopyTo(array, arrayIndex);
	public bool Remove(Variant key) => _items.Remove(K(key));
	public bool Remove(KeyValuePair<Variant, Variant> item) => Remove(item.Key);
	public bool TryGetValue(Variant key, out Variant value)
	{
		var found = _items.TryGetValue(K(key), out var kv);
		value = kv.Value;
		return found;
	}
	/// <summary>
	/// Enumeration order is that of a .NET Dictionary, which is not guaranteed to be insertion
	/// order. Godot dictionaries keep insertion order.
	/// </summary>
	public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.Values.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
