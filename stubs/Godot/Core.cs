// Stand-in for the Godot engine (GodotSharp 4.4): objects, signals, variants, callables.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Godot;

public enum Error { Ok = 0, Failed = 1, Unavailable = 2, Unconfigured = 3, Unauthorized = 4, ParameterRangeError = 5, OutOfMemory = 6, FileNotFound = 7, FileBadDrive = 8, FileBadPath = 9, FileNoPermission = 10, FileAlreadyInUse = 11, FileCantOpen = 12, FileCantWrite = 13, FileCantRead = 14, FileUnrecognized = 15, FileCorrupt = 16, CantConnect = 25, CantResolve = 26, ConnectionError = 27, InvalidParameter = 31, AlreadyExists = 32, DoesNotExist = 33, Busy = 44, Bug = 47 }

[AttributeUsage(AttributeTargets.Class)]
public sealed class ScriptPathAttribute : Attribute { public string Path { get; } public ScriptPathAttribute(string path) { Path = path; } }
[AttributeUsage(AttributeTargets.Delegate)]
public sealed class SignalAttribute : Attribute { }

/// <summary>Work handed to the main thread: posted continuations, finished requests, deferred calls.</summary>
public sealed class GodotSynchronizationContext : SynchronizationContext
{
	internal static readonly ConcurrentQueue<(SendOrPostCallback, object)> Posted = new();
	public override void Post(SendOrPostCallback d, object state) => Posted.Enqueue((d, state));
	public override void Send(SendOrPostCallback d, object state) => d(state);
	public override SynchronizationContext CreateCopy() => this;
	/// <summary>Runs everything posted so far (called by the frame loop).</summary>
	public static void Pump()
	{
		var n = Posted.Count;
		while (n-- > 0 && Posted.TryDequeue(out var item)) SceneTree.Guard(() => item.Item1(item.Item2));
	}
}

internal static class Names
{
	/// <summary>Godot's snake_case name of a C# member ("QueueRedraw" -> "queue_redraw").</summary>
	public static string Snake(string pascal)
	{
		var b = new System.Text.StringBuilder();
		for (var i = 0; i < pascal.Length; i++)
		{
			var c = pascal[i];
			if (char.IsUpper(c) && i > 0 && (char.IsLower(pascal[i - 1]) || char.IsDigit(pascal[i - 1]) || i + 1 < pascal.Length && char.IsLower(pascal[i + 1]))) b.Append('_');
			b.Append(char.ToLowerInvariant(c));
		}
		return b.ToString();
	}
	public static bool Matches(string member, string name) =>
		member == name || string.Equals(member, name.Replace("_", ""), StringComparison.OrdinalIgnoreCase);
}

public partial class GodotObject : IDisposable
{
	public class SignalName { public SignalName() { } }
	public class MethodName { public MethodName() { } }
	public class PropertyName { public PropertyName() { } }

	internal bool Freed;
	readonly Dictionary<string, List<Callable>> _signals = new();
	Dictionary<string, Variant> _extra;

	public const long NotificationPostinitialize = 0;
	public const long NotificationPredelete = 1;

	public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.Freed;
	public bool IsQueuedForDeletion() => QueuedForDeletion;
	internal bool QueuedForDeletion;

	public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
	protected virtual void Dispose(bool disposing) { }

	public virtual void _Notification(int what) { }
	/// <summary>
	/// The reversed argument is ignored in this stub. NotificationInternal always runs before
	/// _Notification, whereas Godot uses the flag to choose the order in which the class hierarchy
	/// receives the notification.
	/// </summary>
	public void Notification(int what, bool reversed = false) { NotificationInternal(what); _Notification(what); }
	internal virtual void NotificationInternal(int what) { }

	public string GetClass()
	{
		var t = GetType();
		while (t.Assembly != typeof(GodotObject).Assembly) t = t.BaseType;
		return t == typeof(GodotObject) ? "Object" : t.Name;
	}

	// ---- signals ----
	public Error Connect(StringName signal, Callable callable, uint flags = 0)
	{
		// This stub ignores flags such as one-shot or deferred. Connecting the same callable twice
		// adds a second entry and still returns Ok, whereas Godot reports an error for a duplicate
		// connection.
		if (!_signals.TryGetValue(signal, out var list)) _signals[signal] = list = new List<Callable>();
		list.Add(callable);
		return Error.Ok;
	}
	public void Disconnect(StringName signal, Callable callable)
	{
		// Disconnecting something that was never connected returns silently here, where Godot logs
		// an error.
		if (!_signals.TryGetValue(signal, out var list)) return;
		var i = list.FindLastIndex(c => c.Equals(callable));
		if (i >= 0) list.RemoveAt(i);
	}
	public bool IsConnected(StringName signal, Callable callable) =>
		_signals.TryGetValue(signal, out var list) && list.Any(c => c.Equals(callable));
	protected void AddSignal(string name, Delegate handler) { if (handler != null) Connect(name, new Callable(handler)); }
	protected void RemoveSignal(string name, Delegate handler) { if (handler != null) Disconnect(name, new Callable(handler)); }

	public Error EmitSignal(StringName signal, params Variant[] args)
	{
		// An unknown signal still returns Ok in this stub. Handlers run immediately, one at a
		// time, and SceneTree.Guard catches whatever each one throws.
		if (!_signals.TryGetValue(signal, out var list) || list.Count == 0) return Error.Ok;
		foreach (var c in list.ToArray())
		{
			if (c.OneShot) list.Remove(c);
			SceneTree.Guard(() => c.Call(args));
		}
		return Error.Ok;
	}

	public bool HasSignal(StringName signal) =>
		_signals.ContainsKey(signal) || GetType().GetEvents(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Any(e => Names.Matches(e.Name, signal));

	public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new SignalAwaiter(source, signal, this);

	// ---- reflection-backed calls and properties ----
	public bool HasMethod(StringName method) => FindMethods(method).Any();
	IEnumerable<MethodInfo> FindMethods(string name) =>
		GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Where(m => Names.Matches(m.Name, name));

	public Variant Call(StringName method, params Variant[] args)
	{
		var m = FindMethods(method).OrderBy(x => x.Name == method.ToString() ? 0 : 1)
			.FirstOrDefault(x => x.GetParameters().Length >= args.Length && x.GetParameters().Skip(args.Length).All(p => p.IsOptional));
		if (m == null) { GD.PushError($"Method '{method}' not found on {GetClass()}"); return default; }
		object result;
		try { result = m.Invoke(this, Variant.Arguments(m.GetParameters(), args)); }
		catch (TargetInvocationException e) when (e.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException); throw; }
		return m.ReturnType == typeof(void) ? default : Variant.From(result);
	}
	public Variant CallDeferred(StringName method, params Variant[] args)
	{
		var target = this;
		SceneTree.Deferred.Enqueue(() => { if (IsInstanceValid(target)) target.Call(method, args); });
		return default;
	}

	PropertyInfo FindProperty(string name) =>
		GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(p => Names.Matches(p.Name, name));
	public void Set(StringName property, Variant value)
	{
		var p = FindProperty(property);
		if (p != null && p.CanWrite) p.SetValue(this, value.ToType(p.PropertyType));
		else (_extra ??= new())[property] = value;
	}
	public Variant Get(StringName property)
	{
		var p = FindProperty(property);
		if (p != null && p.CanRead) return Variant.From(p.GetValue(this));
		return _extra != null && _extra.TryGetValue(property, out var v) ? v : default;
	}
}

public partial class RefCounted : GodotObject { }

public partial class Resource : RefCounted
{
	public string ResourcePath { get; set; } = "";
	/// <summary>
	/// The subresources flag is ignored. The copy is a shallow MemberwiseClone of every field, with
	/// its signal connections cleared, so nested resources stay shared even when Godot would
	/// duplicate them.
	/// </summary>
	public Resource Duplicate(bool subresources = false)
	{
		var copy = (Resource)MemberwiseClone();
		copy.ResetSignals();
		return copy;
	}
	void ResetSignals() => typeof(GodotObject).GetField("_signals", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, new Dictionary<string, List<Callable>>());
}

public sealed class StringName : IEquatable<StringName>
{
	readonly string _value;
	public StringName() { _value = ""; }
	public StringName(string name) { _value = name ?? ""; }
	public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
	public static implicit operator string(StringName from) => from?._value;
	public bool IsEmpty => _value.Length == 0;
	public override string ToString() => _value;
	public bool Equals(StringName other) => other is not null && other._value == _value;
	public override bool Equals(object obj) => obj is StringName s && Equals(s) || obj is string t && t == _value;
	public override int GetHashCode() => _value.GetHashCode();
	public static bool operator ==(StringName a, StringName b) => a is null ? b is null : a.Equals(b);
	public static bool operator !=(StringName a, StringName b) => !(a == b);
}

public sealed class NodePath : IEquatable<NodePath>
{
	readonly string _path;
	public NodePath() { _path = ""; }
	public NodePath(string path) { _path = path ?? ""; }
	public static implicit operator NodePath(string from) => from == null ? null : new NodePath(from);
	public static implicit operator string(NodePath from) => from?._path;
	public bool IsAbsolute() => _path.StartsWith('/');
	public bool IsEmpty => _path.Length == 0;
	public override string ToString() => _path;
	public bool Equals(NodePath other) => other is not null && other._path == _path;
	public override bool Equals(object obj) => obj is NodePath p && Equals(p);
	public override int GetHashCode() => _path.GetHashCode();
}

public readonly struct Rid
{
	internal readonly ulong Id;
	internal Rid(ulong id) { Id = id; }
	public bool IsValid => Id != 0;
}

/// <summary>A method reference: a C# delegate or an object's method by name.</summary>
public readonly struct Callable : IEquatable<Callable>
{
	readonly Delegate _delegate;
	internal bool OneShot { get; init; }
	public GodotObject Target { get; }
	public StringName Method { get; }
	public Delegate Delegate => _delegate;
	public Callable(GodotObject target, StringName method) { _delegate = null; Target = target; Method = method; OneShot = false; }
	internal Callable(Delegate d) { _delegate = d; Target = d?.Target as GodotObject; Method = d?.Method.Name; OneShot = false; }

	public static Callable From(Action action) => new(action);
	public static Callable From<T0>(Action<T0> action) => new(action);
	public static Callable From<T0, T1>(Action<T0, T1> action) => new(action);
	public static Callable From<T0, T1, T2>(Action<T0, T1, T2> action) => new(action);
	public static Callable From<T0, T1, T2, T3>(Action<T0, T1, T2, T3> action) => new(action);
	public static Callable From<T0, T1, T2, T3, T4>(Action<T0, T1, T2, T3, T4> action) => new(action);
	public static Callable From<TResult>(Func<TResult> func) => new(func);
	public static Callable From<T0, TResult>(Func<T0, TResult> func) => new(func);

	public Variant Call(params Variant[] args)
	{
		if (_delegate != null)
		{
			var ps = _delegate.Method.GetParameters();
			object result;
			try { result = _delegate.DynamicInvoke(Variant.Arguments(ps, args)); }
			catch (TargetInvocationException e) when (e.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException); throw; }
			return _delegate.Method.ReturnType == typeof(void) ? default : Variant.From(result);
		}
		return Target?.Call(Method, args) ?? default;
	}
	public void CallDeferred(params Variant[] args)
	{
		var self = this;
		SceneTree.Deferred.Enqueue(() => { if (self._delegate != null || GodotObject.IsInstanceValid(self.Target)) self.Call(args); });
	}
	public bool Equals(Callable other) =>
		_delegate != null ? Equals(_delegate, other._delegate) : other._delegate == null && ReferenceEquals(Target, other.Target) && Method == other.Method;
	public override bool Equals(object obj) => obj is Callable c && Equals(c);
	public override int GetHashCode() => _delegate?.GetHashCode() ?? HashCode.Combine(Target, Method?.ToString());
}

public readonly struct Signal
{
	public GodotObject Owner { get; }
	public StringName Name { get; }
	public Signal(GodotObject owner, StringName name) { Owner = owner; Name = name; }
	public SignalAwaiter GetAwaiter() => new SignalAwaiter(Owner, Name, null);
}

public interface IAwaiter : INotifyCompletion { bool IsCompleted { get; } void GetResult(); }
public interface IAwaiter<out TResult> : INotifyCompletion { bool IsCompleted { get; } TResult GetResult(); }
public interface IAwaitable { IAwaiter GetAwaiter(); }
public interface IAwaitable<out TResult> { IAwaiter<TResult> GetAwaiter(); }

/// <summary>Awaits the next emission of a signal; the continuation runs on the main thread when it fires.</summary>
public class SignalAwaiter : IAwaiter<Variant[]>, IAwaitable<Variant[]>
{
	bool _completed;
	Variant[] _result;
	Action _continuation;
	/// <summary>
	/// The target argument is ignored. The one-shot connection is not tied to any object's
	/// lifetime, and the continuation runs synchronously inside EmitSignal.
	/// </summary>
	public SignalAwaiter(GodotObject source, StringName signal, GodotObject target)
	{
		source.Connect(signal, new Callable(new Action<Variant[]>(Fire)) { OneShot = true });
	}
	internal void Fire(Variant[] args)
	{
		_completed = true; _result = args;
		var c = _continuation; _continuation = null;
		c?.Invoke();
	}
	public bool IsCompleted => _completed;
	public Variant[] GetResult() => _result;
	public void OnCompleted(Action continuation) { if (_completed) continuation(); else _continuation = continuation; }
	public IAwaiter<Variant[]> GetAwaiter() => this;
}
