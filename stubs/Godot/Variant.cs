// Stand-in for the Godot engine (GodotSharp 4.4): Variant and Godot.Collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

/// <summary>A boxed engine value.</summary>
public readonly struct Variant : IDisposable
{
	public enum Type { Nil, Bool, Int, Float, String, Vector2, Object = 24, Dictionary = 27, Array = 28 }
	readonly object _obj;
	Variant(object obj) { _obj = obj; }
	public object Obj => _obj;
	/// <summary>
	/// Any boxed type without its own case here, such as Color, Rect2, byte[] or string[], reports
	/// Object, and a StringName reports String; Godot gives each its own type (Color, Rect2,
	/// PackedByteArray, StringName and so on).
	/// </summary>
	public Type VariantType => _obj switch
	{
		null => Type.Nil, bool => Type.Bool, int or long => Type.Int, float or double => Type.Float,
		string or StringName => Type.String, Vector2 => Type.Vector2, GodotObject => Type.Object,
		Collections.Dictionary => Type.Dictionary, Collections.Array => Type.Array, _ => Type.Object,
	};
	/// <summary>
	/// Dispose does nothing in this stub, while Godot's Variant releases its native value here.
	/// </summary>
	public void Dispose() { }
	public override string ToString() => _obj switch { null => "<null>", bool b => b ? "true" : "false", _ => Convert.ToString(_obj, System.Globalization.CultureInfo.InvariantCulture) };

	public static Variant From<T>(T from) => new(from is Variant v ? v._obj : from);
	internal static Variant From(object from) => new(from is Variant v ? v._obj : from);
	public static Variant CreateFrom(bool from) => new(from);
	public static Variant CreateFrom(int from) => new((long)from);
	public static Variant CreateFrom(long from) => new(from);
	public static Variant CreateFrom(float from) => new((double)from);
	public static Variant CreateFrom(double from) => new(from);
	public static Variant CreateFrom(string from) => new(from);
	public static Variant CreateFrom(GodotObject from) => new(from);
	public static Variant CreateFrom(Vector2 from) => new(from);
	public T As<T>() => (T)ToType(typeof(T));

	public bool AsBool() => _obj switch { null => false, bool b => b, string s => s.Length > 0, _ => Convert.ToDouble(_obj) != 0 };
	public int AsInt32() => _obj == null ? 0 : Convert.ToInt32(_obj is bool b ? (b ? 1 : 0) : _obj);
	public long AsInt64() => _obj == null ? 0 : Convert.ToInt64(_obj is bool b ? (b ? 1 : 0) : _obj);
	public float AsSingle() => _obj == null ? 0 : Convert.ToSingle(_obj);
	public double AsDouble() => _obj == null ? 0 : Convert.ToDouble(_obj);
	public string AsString() => _obj switch { null => "", string s => s, _ => ToString() };
	public StringName AsStringName() => AsString();
	public Vector2 AsVector2() => _obj is Vector2 v ? v : default;
	public GodotObject AsGodotObject() => _obj as GodotObject;
	public Collections.Dictionary AsGodotDictionary() => _obj as Collections.Dictionary ?? new Collections.Dictionary();
	public Collections.Array AsGodotArray() => _obj as Collections.Array ?? new Collections.Array();
	public byte[] AsByteArray() => _obj as byte[] ?? System.Array.Empty<byte>();
	public string[] AsStringArray() => _obj as string[] ?? System.Array.Empty<string>();

	/// <summary>Converts to a C# type as the engine's marshalling does.</summary>
	internal object ToType(System.Type t)
	{
		if (t == typeof(Variant)) return this;
		if (t == typeof(Variant[])) return _obj as Variant[] ?? new[] { this };
		if (_obj == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
		if (t.IsInstanceOfType(_obj)) return _obj;
		if (t == typeof(string)) return AsString();
		if (t == typeof(StringName)) return AsStringName();
		if (t == typeof(NodePath)) return new NodePath(AsString());
		if (t.IsEnum) return Enum.ToObject(t, AsInt64());
		if (t == typeof(bool)) return AsBool();
		if (_obj is IConvertible && typeof(IConvertible).IsAssignableFrom(t)) return Convert.ChangeType(_obj, t, System.Globalization.CultureInfo.InvariantCulture);
		return _obj;
	}

	internal static object[] Arguments(ParameterInfo[] ps, Variant[] args)
	{
		args ??= System.Array.Empty<Variant>();
		if (ps.Length == 1 && ps[0].ParameterType == typeof(Variant[])) return new object[] { args };
		var values = new object[ps.Length];
		for (var i = 0; i < ps.Length; i++)
			values[i] = i < args.Length ? args[i].ToType(ps[i].ParameterType)
				: ps[i].IsOptional ? ps[i].DefaultValue : default(Variant).ToType(ps[i].ParameterType);
		return values;
	}

	public static implicit operator Variant(bool from) => new(from);
	public static implicit operator Variant(int from) => new((long)from);
	public static implicit operator Variant(long from) => new(from);
	public static implicit operator Variant(ulong from) => new((long)from);
	public static implicit operator Variant(float from) => new((double)from);
	public static implicit operator Variant(double from) => new(from);
	public static implicit operator Variant(string from) => new(from);
	/// <summary>
	/// The StringName is stored as a plain string, so VariantType reports String and
	/// As&lt;StringName&gt; rebuilds it from text; a Godot Variant keeps the StringName type.
	/// </summary>
	public static implicit operator Variant(StringName from) => new(from?.ToString());
	public static implicit operator Variant(NodePath from) => new(from);
	public static implicit operator Variant(GodotObject from) => new(from);
	public static implicit operator Variant(Vector2 from) => new(from);
	public static implicit operator Variant(Vector2I from) => new(from);
	public static implicit operator Variant(Rect2 from) => new(from);
	public static implicit operator Variant(Color from) => new(from);
	public static implicit operator Variant(byte[] from) => new(from);
	public static implicit operator Variant(string[] from) => new(from);
	public static implicit operator Variant(long[] from) => new(from);
	public static implicit operator Variant(Vector2[] from) => new(from);
	public static implicit operator Variant(Collections.Array from) => new(from);
	public static implicit operator Variant(Collections.Dictionary from) => new(from);

	public static explicit operator bool(Variant from) => from.AsBool();
	public static explicit operator int(Variant from) => from.AsInt32();
	public static explicit operator long(Variant from) => from.AsInt64();
	public static explicit operator float(Variant from) => from.AsSingle();
	public static explicit operator double(Variant from) => from.AsDouble();
	public static explicit operator string(Variant from) => from.AsString();
	public static explicit operator StringName(Variant from) => from.AsStringName();
	public static explicit operator GodotObject(Variant from) => from.AsGodotObject();
	public static explicit operator Vector2(Variant from) => from.AsVector2();
	public static explicit operator byte[](Variant from) => from.AsByteArray();
	public static explicit operator string[](Variant from) => from.AsStringArray();
	public static explicit operator Collections.Dictionary(Variant from) => from.AsGodotDictionary();
	public static explicit operator Collections.Array(Variant from) => from.AsGodotArray();
}
