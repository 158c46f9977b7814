// Stand-in for the Godot engine (GodotSharp 4.4): Node, SceneTree, timers, tweens, Engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Godot;

public partial class Node : GodotObject
{
	public new class SignalName : GodotObject.SignalName
	{
		public static readonly StringName Ready = "ready", TreeEntered = "tree_entered", TreeExiting = "tree_exiting", TreeExited = "tree_exited";
	}
	public new class MethodName : GodotObject.MethodName
	{
		public static readonly StringName AddChild = "add_child", RemoveChild = "remove_child", QueueFree = "queue_free";
	}
	public enum InternalMode { Disabled, Front, Back }
	public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }

	public const long NotificationEnterTree = 10, NotificationExitTree = 11, NotificationMovedInParent = 12, NotificationReady = 13,
		NotificationPaused = 14, NotificationUnpaused = 15, NotificationPhysicsProcess = 16, NotificationProcess = 17,
		NotificationParented = 18, NotificationUnparented = 19, NotificationSceneInstantiated = 20, NotificationDragBegin = 21,
		NotificationDragEnd = 22, NotificationPathRenamed = 23, NotificationChildOrderChanged = 24,
		NotificationWMMouseEnter = 1002, NotificationWMMouseExit = 1003, NotificationWMWindowFocusIn = 1004, NotificationWMWindowFocusOut = 1005,
		NotificationWMCloseRequest = 1006, NotificationWMGoBackRequest = 1007, NotificationWMSizeChanged = 1008,
		NotificationOsMemoryWarning = 2009, NotificationTranslationChanged = 2010, NotificationApplicationResumed = 2014,
		NotificationApplicationPaused = 2015, NotificationApplicationFocusIn = 2016, NotificationApplicationFocusOut = 2017;

	Node _parent;
	readonly List<Node> _children = new();
	internal SceneTree Tree;
	bool _readyDone;
	bool _internal;
	bool? _processing;
	StringName _name = "";
	static int _nameCounter;

	public StringName Name
	{
		get => _name;
		set { _name = value ?? ""; if (_parent != null) _parent.UniqueName(this, false); }
	}
	public ProcessModeEnum ProcessMode { get; set; }

	public virtual void _Ready() { }
	public virtual void _EnterTree() { }
	public virtual void _ExitTree() { }
	public virtual void _Process(double delta) { }
	public virtual void _PhysicsProcess(double delta) { }
	public virtual void _Input(InputEvent @event) { }
	public virtual void _UnhandledInput(InputEvent @event) { }
	public virtual void _UnhandledKeyInput(InputEvent @event) { }
	public virtual void _ShortcutInput(InputEvent @event) { }

	// ---- tree ----
	void UniqueName(Node child, bool readable)
	{
		var name = child._name.ToString();
		if (name.Length == 0) name = readable ? child.GetClass() : $"@{child.GetClass()}@{++_nameCounter}";
		var baseName = name; var n = 2;
		while (_children.Any(c => c != child && c._name == name)) name = baseName + n++;
		child._name = name;
	}

	public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
	{
		if (node == null || node._parent != null) { GD.PushError("Can't add child: it is null or already has a parent."); return; }
		node._internal = @internal != InternalMode.Disabled;
		if (@internal == InternalMode.Front) _children.Insert(_children.TakeWhile(c => c._internal).Count(), node);
		else _children.Add(node);
		node._parent = this;
		UniqueName(node, forceReadableName);
		if (Tree != null)
		{
			node.PropagateEnter(Tree);
			node.PropagateReady();
		}
	}

	public void RemoveChild(Node node)
	{
		if (node == null || node._parent != this) { GD.PushError("Can't remove child: not a child of this node."); return; }
		if (Tree != null) node.PropagateExit();
		_children.Remove(node);
		node._parent = null;
	}

	internal void PropagateEnter(SceneTree tree)
	{
		Tree = tree;
		Notification((int)NotificationEnterTree);
		SceneTree.Guard(_EnterTree);
		EmitSignal(SignalName.TreeEntered);
		tree.OnNodeAdded(this);
		foreach (var child in _children.ToArray())
			if (child._parent == this && Tree == tree) child.PropagateEnter(tree);
	}

	internal void PropagateReady()
	{
		foreach (var child in _children.ToArray())
			if (child._parent == this && child.Tree != null) child.PropagateReady();
		if (Tree == null) return;
		Notification((int)NotificationReady);
		if (_readyDone) return;
		_readyDone = true;
		SceneTree.Guard(_Ready);
		EmitSignal(SignalName.Ready);
	}

	internal void PropagateExit()
	{
		for (var i = _children.Count - 1; i >= 0; i--)
			if (i < _children.Count && _children[i].Tree != null) _children[i].PropagateExit();
		SceneTree.Guard(_ExitTree);
		EmitSignal(SignalName.TreeExiting);
		Notification((int)NotificationExitTree);
		Tree?.OnNodeRemoved(this);
		Tree = null;
		EmitSignal(SignalName.TreeExited);
	}

	public void QueueFree()
	{
		if (QueuedForDeletion || Freed) return;
		QueuedForDeletion = true;
		SceneTree.DeleteQueue.Add(this);
	}

	public void Free()
	{
		if (Freed) return;
		_parent?.RemoveChild(this);
		MarkFreed();
	}

	void MarkFreed()
	{
		foreach (var child in _children.ToArray()) child.MarkFreed();
		Notification((int)NotificationPredelete);
		Freed = true;
	}

	public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);
	public Node GetNode(NodePath path)
	{
		var node = GetNodeOrNull(path);
		if (node == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{Name}\").");
		return node;
	}
	public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;
	/// <summary>
	/// A leading % is not treated as a scene-unique name, and a colon property subpath is not split
	/// off. Both are matched as plain child names, unlike Godot.
	/// </summary>
	public Node GetNodeOrNull(NodePath path)
	{
		string text = path;
		if (string.IsNullOrEmpty(text)) return null;
		var parts = text.Split('/', StringSplitOptions.RemoveEmptyEntries);
		Node current = this;
		var i = 0;
		if (text.StartsWith('/'))
		{
			var root = Tree?.Root;
			if (root == null || parts.Length == 0 || parts[0] != root.Name) return null;
			current = root; i = 1;
		}
		for (; i < parts.Length && current != null; i++)
			current = parts[i] switch
			{
				"." => current,
				".." => current._parent,
				_ => current._children.FirstOrDefault(c => c._name == parts[i]),
			};
		return current;
	}
	public bool HasNode(NodePath path) => GetNodeOrNull(path) != null;

	public Node GetParent() => _parent;
	public T GetParent<T>() where T : class => _parent as T;
	IEnumerable<Node> Visible(bool includeInternal) => includeInternal ? _children : _children.Where(c => !c._internal);
	public Node GetChild(int idx, bool includeInternal = false)
	{
		var list = Visible(includeInternal).ToList();
		if (idx < 0) idx += list.Count;
		return idx >= 0 && idx < list.Count ? list[idx] : null;
	}
	public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);
	public T GetChildOrNull<T>(int idx, bool includeInternal = false) where T : class => GetChild(idx, includeInternal) as T;
	public int GetChildCount(bool includeInternal = false) => Visible(includeInternal).Count();
	public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(Visible(includeInternal));
	public int GetIndex(bool includeInternal = false) => _parent == null ? -1 : _parent.Visible(includeInternal || _internal).ToList().IndexOf(this);
	public void MoveChild(Node childNode, int toIndex)
	{
		if (childNode?._parent != this) return;
		_children.Remove(childNode);
		var visible = Visible(false).ToList();
		if (toIndex < 0) toIndex += visible.Count + 1;
		toIndex = Math.Clamp(toIndex, 0, visible.Count);
		var at = toIndex < visible.Count ? _children.IndexOf(visible[toIndex]) : _children.Count;
		_children.Insert(at, childNode);
		Notification((int)NotificationChildOrderChanged);
	}
	internal IReadOnlyList<Node> AllChildren => _children;
	internal bool IsInternalChild => _internal;

	public bool IsAncestorOf(Node node)
	{
		for (var p = node?._parent; p != null; p = p._parent) if (p == this) return true;
		return false;
	}
	public bool IsInsideTree() => Tree != null;
	public SceneTree GetTree() => Tree;
	public Viewport GetViewport()
	{
		for (var n = this; n != null; n = n._parent) if (n is Viewport v) return v;
		return null;
	}
	public Tween CreateTween()
	{
		var tween = new Tween(this);
		SceneTree.Tweens.Add(tween);
		return tween;
	}
	public string GetPath() => _parent == null ? "/" + _name : _parent.GetPath() + "/" + _name;

	// ---- processing ----
	static readonly Dictionary<(Type, string), bool> _overrides = new();
	internal bool Overrides(string method, Type parameter)
	{
		var key = (GetType(), method);
		if (!_overrides.TryGetValue(key, out var result))
		{
			var m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, new[] { parameter });
			_overrides[key] = result = m != null && m.DeclaringType != typeof(Node);
		}
		return result;
	}
	public void SetProcess(bool enable) => _processing = enable;
	public bool IsProcessing() => _processing ?? Overrides(nameof(_Process), typeof(double));
	internal bool Disabled
	{
		get
		{
			for (var n = this; n != null; n = n._parent)
				if (n.ProcessMode != ProcessModeEnum.Inherit) return n.ProcessMode == ProcessModeEnum.Disabled;
			return false;
		}
	}
	internal virtual void ProcessFrame(double delta)
	{
		// Only ProcessMode Disabled stops processing here. SceneTree.Paused is never consulted, so
		// Pausable nodes keep processing while the tree is paused, unlike Godot.
		if (IsProcessing() && !Disabled) _Process(delta);
	}

	public void PropagateNotification(int what)
	{
		Notification(what);
		foreach (var child in _children.ToArray()) child.PropagateNotification(what);
	}
	public override string ToString() => $"{Name}:<{GetClass()}>";
}

public partial class MainLoop : GodotObject { }

public partial class SceneTree : MainLoop
{
	public new class SignalName : MainLoop.SignalName
	{
		public static readonly StringName NodeAdded = "node_added", NodeRemoved = "node_removed", ProcessFrame = "process_frame";
	}
	public delegate void NodeAddedEventHandler(Node node);
	public event NodeAddedEventHandler NodeAdded { add => AddSignal(SignalName.NodeAdded, value); remove => RemoveSignal(SignalName.NodeAdded, value); }

	internal static SceneTree Current;
	internal static readonly Queue<Action> Deferred = new();
	internal static readonly List<Node> DeleteQueue = new();
	internal static readonly List<Tween> Tweens = new();
	internal static readonly List<CanvasItem> Redraws = new();
	/// <summary>Errors the engine reported while running script callbacks.</summary>
	public static readonly List<string> Errors = new();
	readonly List<SceneTreeTimer> _timers = new();

	public Window Root { get; }
	public bool AutoAcceptQuit { get; set; } = true;
	public bool Paused { get; set; }
	public bool QuitRequested { get; private set; }
	public int ExitCode { get; private set; }
	public ulong FrameCount { get; private set; }

	public SceneTree()
	{
		Current = this;
		Deferred.Clear(); DeleteQueue.Clear(); Tweens.Clear(); Redraws.Clear(); Errors.Clear();
		while (GodotSynchronizationContext.Posted.TryDequeue(out _)) { }
		Root = new Window { Name = "root", Size = new Vector2I(1280, 720) };
		Root.PropagateEnter(this);
		Root.PropagateReady();
	}

	internal void OnNodeAdded(Node node) => EmitSignal(SignalName.NodeAdded, node);
	internal void OnNodeRemoved(Node node)
	{
		EmitSignal(SignalName.NodeRemoved, node);
		Root.ForgetControl(node);
	}

	/// <summary>
	/// processAlways, processInPhysics and ignoreTimeScale are ignored. The timer counts down by
	/// each Step delta even while Paused, whereas in Godot a timer created with processAlways false
	/// halts during pause.
	/// </summary>
	public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
	{
		var timer = new SceneTreeTimer { TimeLeft = timeSec };
		_timers.Add(timer);
		return timer;
	}
	public Tween CreateTween()
	{
		var tween = new Tween(null);
		Tweens.Add(tween);
		return tween;
	}
	public void Quit(int exitCode = 0) { QuitRequested = true; ExitCode = exitCode; }

	/// <summary>Runs a script callback as the engine does: an exception is reported, and the frame goes on.</summary>
	internal static void Guard(Action action)
	{
		try { action(); }
		catch (Exception e) { Report(e); }
	}
	internal static void Report(Exception e)
	{
		while (e is TargetInvocationException { InnerException: not null } t) e = t.InnerException;
		Errors.Add(e.ToString());
		GD.PushError(e.ToString());
	}

	static IEnumerable<Node> Walk(Node node)
	{
		yield return node;
		foreach (var child in node.AllChildren.ToArray())
			foreach (var n in Walk(child)) yield return n;
	}
	internal IEnumerable<Node> Nodes() => Walk(Root);

	public static void FlushDeferred()
	{
		for (var guard = 0; Deferred.Count > 0 && guard < 100000; guard++) Guard(Deferred.Dequeue());
	}

	/// <summary>One frame: posted work, _Process, deferred calls, timers, tweens, drawing, deletions.</summary>
	public bool Step(double delta)
	{
		Current = this;
		EmitSignal(SignalName.ProcessFrame);
		GodotSynchronizationContext.Pump();
		FlushDeferred();
		Container.SortAll(this);
		// Step drives only _Process: it calls no _PhysicsProcess and passes delta unscaled by
		// Engine.TimeScale. Godot runs physics ticks as well and scales delta by the time scale.
		foreach (var node in Nodes().ToList())
			if (node.Tree == this && !node.Freed) Guard(() => node.ProcessFrame(delta));
		FlushDeferred();
		foreach (var timer in _timers.ToArray())
		{
			timer.TimeLeft -= delta;
			if (timer.TimeLeft > 0) continue;
			_timers.Remove(timer);
			timer.EmitSignal(SceneTreeTimer.SignalName.Timeout);
		}
		foreach (var tween in Tweens.ToArray())
			if (!tween.Step(delta)) Tweens.Remove(tween);
		FlushDeferred();
		Container.SortAll(this);
		foreach (var item in Redraws.ToArray())
		{
			Redraws.Remove(item);
			item.RedrawNow();
		}
		foreach (var node in DeleteQueue.ToArray())
		{
			DeleteQueue.Remove(node);
			node.Free();
		}
		FlushDeferred();
		RenderingServer.Singleton.EmitSignal(RenderingServer.SignalName.FramePostDraw);
		FrameCount++;
		return QuitRequested;
	}
}

public partial class SceneTreeTimer : RefCounted
{
	public new class SignalName : RefCounted.SignalName { public static readonly StringName Timeout = "timeout"; }
	public event Action Timeout { add => AddSignal(SignalName.Timeout, value); remove => RemoveSignal(SignalName.Timeout, value); }
	public double TimeLeft { get; set; }
}

public partial class Timer : Node
{
	public new class SignalName : Node.SignalName { public static readonly StringName Timeout = "timeout"; }
	public event Action Timeout { add => AddSignal(SignalName.Timeout, value); remove => RemoveSignal(SignalName.Timeout, value); }
	bool _running;
	public double WaitTime { get; set; } = 1;
	public bool OneShot { get; set; }
	public bool Autostart { get; set; }
	public bool Paused { get; set; }
	public double TimeLeft { get; private set; }
	public void Start(double timeSec = -1)
	{
		if (timeSec > 0) WaitTime = timeSec;
		TimeLeft = WaitTime; _running = true;
	}
	public void Stop() { _running = false; TimeLeft = 0; }
	public bool IsStopped() => !_running;
	public override void _Notification(int what) { }
	internal override void ProcessFrame(double delta)
	{
		base.ProcessFrame(delta);
		// Autostart here starts the timer on its first processed frame, rather than when the timer
		// becomes ready as in Godot.
		if (!_running && Autostart && TimeLeft == 0 && !_autostarted) { _autostarted = true; Start(); }
		if (!_running || Paused || Disabled) return;
		TimeLeft -= delta;
		if (TimeLeft > 0) return;
		if (OneShot) { _running = false; TimeLeft = 0; }
		else TimeLeft += WaitTime;
		EmitSignal(SignalName.Timeout);
	}
	bool _autostarted;
}

public abstract partial class Tweener : RefCounted
{
	/// <summary>Advances by delta; returns the time left over once finished, or a negative number while running.</summary>
	internal abstract double Advance(double delta);
}

public partial class PropertyTweener : Tweener
{
	readonly GodotObject _target; readonly string _property; readonly Variant _final; readonly double _duration;
	Variant _initial; bool _started; double _elapsed;
	Tween.TransitionType _trans; Tween.EaseType _ease;
	internal PropertyTweener(GodotObject target, string property, Variant final, double duration) { _target = target; _property = property; _final = final; _duration = duration; }
	public PropertyTweener SetTrans(Tween.TransitionType trans) { _trans = trans; return this; }
	public PropertyTweener SetEase(Tween.EaseType ease) { _ease = ease; return this; }
	internal override double Advance(double delta)
	{
		if (!GodotObject.IsInstanceValid(_target)) return delta;
		if (!_started) { _initial = _target.Get(_property); _started = true; }
		_elapsed += delta;
		var t = _duration <= 0 ? 1 : Math.Min(1, _elapsed / _duration);
		// Every non-linear TransitionType is drawn as the same cubic curve, and InOut and OutIn
		// are treated as Out. Godot computes each transition and ease separately.
		var w = (float)(_trans == Tween.TransitionType.Linear ? t : _ease == Tween.EaseType.In ? t * t * t : 1 - Math.Pow(1 - t, 3));
		_target.Set(_property, t >= 1 ? _final : Lerp(_initial, _final, w));
		return t >= 1 ? _elapsed - _duration : -1;
	}
	/// <summary>
	/// Only Vector2, Color and numeric values are blended. Any other type keeps its start value
	/// until the tweener finishes, whereas Godot also interpolates types such as Vector3.
	/// </summary>
	static Variant Lerp(Variant a, Variant b, float w) => (a.Obj, b.Obj) switch
	{
		(Vector2 x, Vector2 y) => x.Lerp(y, w),
		(Color x, Color y) => x.Lerp(y, w),
		(double x, double y) => x + (y - x) * w,
		(float x, float y) => x + (y - x) * w,
		(long x, long y) => x + (y - x) * w,
		(_, long y) => Convert.ToDouble(a.Obj ?? 0) + (y - Convert.ToDouble(a.Obj ?? 0)) * w,
		(_, double y) => Convert.ToDouble(a.Obj ?? 0) + (y - Convert.ToDouble(a.Obj ?? 0)) * w,
		_ => w >= 1 ? b : a,
	};
}

public partial class CallbackTweener : Tweener
{
	readonly Callable _callback;
	internal CallbackTweener(Callable callback) { _callback = callback; }
	internal override double Advance(double delta)
	{
		SceneTree.Guard(() => _callback.Call());
		return delta;
	}
}

public partial class IntervalTweener : Tweener
{
	readonly double _time; double _elapsed;
	internal IntervalTweener(double time) { _time = time; }
	internal override double Advance(double delta) { _elapsed += delta; return _elapsed >= _time ? _elapsed - _time : -1; }
}

public partial class Tween : RefCounted
{
	public new class SignalName : RefCounted.SignalName { public static readonly StringName Finished = "finished"; }
	public enum TransitionType { Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic, Circ, Bounce, Back, Spring }
	public enum EaseType { In, Out, InOut, OutIn }
	readonly Node _bound;
	readonly List<Tweener> _steps = new();
	int _index; bool _killed; bool _started;
	internal Tween(Node bound) { _bound = bound; }
	public event Action Finished { add => AddSignal(SignalName.Finished, value); remove => RemoveSignal(SignalName.Finished, value); }
	public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
	{
		var t = new PropertyTweener(@object, property, finalVal, duration); _steps.Add(t); return t;
	}
	public CallbackTweener TweenCallback(Callable callback) { var t = new CallbackTweener(callback); _steps.Add(t); return t; }
	public IntervalTweener TweenInterval(double time) { var t = new IntervalTweener(time); _steps.Add(t); return t; }
	public void Kill() => _killed = true;
	public bool IsRunning() => !_killed && _index < _steps.Count;
	public bool IsValid() => !_killed && (!_started || _index < _steps.Count);
	/// <summary>Advances the tween; false once it is finished or killed.</summary>
	internal bool Step(double delta)
	{
		if (_killed) return false;
		if (_bound != null && (_bound.Freed || _bound.QueuedForDeletion && _bound.Tree == null)) { _killed = true; return false; }
		if (_bound != null && _bound.Tree == null) return true;
		// A tween with no tweeners is dropped silently here, while Godot reports an error for a
		// tween started without commands.
		if (!_started) { _started = true; return _steps.Count > 0; }
		while (_index < _steps.Count && !_killed)
		{
			var left = _steps[_index].Advance(delta);
			if (left < 0) return true;
			delta = left; _index++;
		}
		if (_killed) return false;
		EmitSignal(SignalName.Finished);
		return false;
	}
}

public static class Engine
{
	static readonly Dictionary<string, GodotObject> Singletons = new();
	public static MainLoop GetMainLoop() => SceneTree.Current;
	/// <summary>
	/// Only names passed to RegisterSingleton are known. Godot's built-in engine singletons are not
	/// listed, so HasSingleton reports false for them, unlike Godot.
	/// </summary>
	public static bool HasSingleton(StringName name) => Singletons.ContainsKey(name);
	public static GodotObject GetSingleton(StringName name) => Singletons.GetValueOrDefault(name);
	public static void RegisterSingleton(StringName name, GodotObject instance) => Singletons[name] = instance;
	public static void UnregisterSingleton(StringName name) => Singletons.Remove(name);
	public static bool IsEditorHint() => false;
	public static double TimeScale { get; set; } = 1;
	public static int MaxFps { get; set; }
	public static ulong GetProcessFrames() => SceneTree.Current?.FrameCount ?? 0;
}
