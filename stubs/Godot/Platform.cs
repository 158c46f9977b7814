// Stand-in for the Godot engine (GodotSharp 4.4): OS, Time, DisplayServer, RenderingServer, Performance, HttpRequest and WebSocketPeer over System.Net.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NetHttp = System.Net.Http;

[assembly: InternalsVisibleTo("GodotHost")]

namespace Godot;

public static class OS
{
	/// <summary>What follows "--" on the host's command line.</summary>
	internal static string[] UserArgs = Array.Empty<string>();
	/// <summary>
	/// HasFeature answers from this fixed list alone, and GetName, IsDebugBuild and GetLocale below
	/// return fixed values whatever the host is, whereas Godot reports the running platform.
	/// </summary>
	static readonly string[] Features = { "pc", "linux", "linuxbsd", "debug", "64", "x86_64", "template", "s3tc", "bptc" };
	public static bool LowProcessorUsageMode { get; set; }
	public static int LowProcessorUsageModeSleepUsec { get; set; } = 6900;
	public static string[] GetCmdlineUserArgs() => UserArgs.ToArray();
	/// <summary>
	/// Returns only the user arguments after "--", whereas Godot returns the engine's own
	/// command-line arguments here.
	/// </summary>
	public static string[] GetCmdlineArgs() => UserArgs.ToArray();
	public static string GetName() => "Linux";
	/// <summary>
	/// Godot returns a device identifier; this stub returns the machine name instead.
	/// </summary>
	public static string GetUniqueId() => Environment.MachineName;
	public static bool HasFeature(string tagName) => Features.Contains(tagName);
	public static bool IsDebugBuild() => true;
	public static string GetLocale() => "en";
	public static string GetLocaleLanguage() => "en";
	public static string GetUserDataDir() => ProjectSettings.UserDir;
	public static string GetExecutablePath() => Environment.ProcessPath ?? "";
	public static string GetModelName() => "GenericDevice";
	public static int GetProcessorCount() => Environment.ProcessorCount;
	public static string GetEnvironment(string variable) => Environment.GetEnvironmentVariable(variable) ?? "";
	public static bool HasEnvironment(string variable) => Environment.GetEnvironmentVariable(variable) != null;
	public static int GetProcessId() => Environment.ProcessId;
	/// <summary>Opens nothing: there is no desktop here; the request is printed.</summary>
	public static Error ShellOpen(string uri) { GD.Print("OS.ShellOpen: ", uri); return Error.Ok; }
	public static void DelayMsec(int msec) => Thread.Sleep(msec);
}

public static class Time
{
	/// <summary>
	/// Ticks count from when this class is initialized rather than from engine start.
	/// </summary>
	static readonly Stopwatch Clock = Stopwatch.StartNew();
	public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
	public static ulong GetTicksUsec() => (ulong)(Clock.Elapsed.TotalMilliseconds * 1000);
	public static double GetUnixTimeFromSystem() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
	public static string GetDatetimeStringFromSystem(bool utc = false, bool useSpace = false) =>
		(utc ? DateTime.UtcNow : DateTime.Now).ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss");
}

public static class DisplayServer
{
	public enum Feature { GlobalMenu, Subwindows, Touchscreen, Mouse, MouseWarp, Clipboard, VirtualKeyboard, CursorShape, CustomCursorShape, NativeDialog, Ime, WindowTransparency, Hidpi, Icon, NativeIcon, Orientation, SwapBuffers, ClipboardPrimary = 18, TextToSpeech, ExtendToTitle, ScreenCapture }
	public enum WindowMode { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }
	static readonly Feature[] Features = { Feature.Subwindows, Feature.Mouse, Feature.Clipboard, Feature.CursorShape, Feature.CustomCursorShape, Feature.Icon };
	/// <summary>
	/// The clipboard lives only in this process, whereas Godot reads and writes the system
	/// clipboard.
	/// </summary>
	static string _clipboard = "";
	public static string ClipboardGet() => _clipboard;
	public static void ClipboardSet(string clipboard) => _clipboard = clipboard ?? "";
	public static bool ClipboardHas() => _clipboard.Length > 0;
	public static bool HasFeature(Feature feature) => Features.Contains(feature);
	public static Rect2I GetDisplaySafeArea() => new(Vector2I.Zero, ScreenGetSize());
	public static int GetScreenCount() => 1;
	public static int ScreenGetDpi(int screen = -1) => 96;
	public static Vector2I ScreenGetPosition(int screen = -1) => Vector2I.Zero;
	public static float ScreenGetRefreshRate(int screen = -1) => 60;
	public static float ScreenGetScale(int screen = -1) => 1;
	/// <summary>
	/// Screen queries return fixed values for a single 1920x1080 screen at 96 dpi and 60 Hz, not
	/// the real display.
	/// </summary>
	public static Vector2I ScreenGetSize(int screen = -1) => new(1920, 1080);
	public static Rect2I ScreenGetUsableRect(int screen = -1) => new(Vector2I.Zero, ScreenGetSize());
	static Window Root => SceneTree.Current?.Root;
	public static int WindowGetCurrentScreen(int windowId = 0) => 0;
	public static Vector2I WindowGetPosition(int windowId = 0) => Root?.Position ?? Vector2I.Zero;
	public static Vector2I WindowGetSize(int windowId = 0) => Root?.Size ?? new Vector2I(1280, 720);
	public static Vector2I WindowGetSizeWithDecorations(int windowId = 0) => WindowGetSize(windowId);
	public static void WindowSetSize(Vector2I size, int windowId = 0) { if (Root != null) Root.Size = size; }
	public static void WindowSetPosition(Vector2I position, int windowId = 0) { if (Root != null) Root.Position = position; }
	public static WindowMode WindowGetMode(int windowId = 0) => (WindowMode)(Root?.Mode ?? Window.ModeEnum.Windowed);
	public static void WindowSetMode(WindowMode mode, int windowId = 0) { if (Root != null) Root.Mode = (Window.ModeEnum)mode; }
	public static bool WindowIsFocused(int windowId = 0) => true;
	public static bool IsTouchscreenAvailable() => false;
	public static void VirtualKeyboardShow(string existingText, Rect2? position = null, int type = 0, int maxLength = -1, int cursorStart = -1, int cursorEnd = -1) { }
	public static void VirtualKeyboardHide() { }
}

public partial class RenderingServerInstance : GodotObject { }
public static class RenderingServer
{
	public static class SignalName { public static readonly StringName FramePreDraw = "frame_pre_draw", FramePostDraw = "frame_post_draw"; }
	public static RenderingServerInstance Singleton { get; } = new();
	/// <summary>
	/// Draws nothing: the call is accepted and ignored.
	/// </summary>
	public static void CanvasItemAddTriangleArray(Rid item, int[] indices, Vector2[] points, Color[] colors, Vector2[] uvs = null, int[] bones = null, float[] weights = null, Rid texture = default, int count = -1) { }
	public static string GetCurrentRenderingMethod() => "gl_compatibility";
	public static string GetVideoAdapterName() => "None";
	public static string GetVideoAdapterVendor() => "None";
	public static void SetDefaultClearColor(Color color) { }
}

public static class Performance
{
	public enum Monitor { TimeFps, TimeProcess, TimePhysicsProcess, TimeNavigationProcess, MemoryStatic, MemoryStaticMax, MemoryMessageBufferMax, ObjectCount, ObjectResourceCount, ObjectNodeCount, ObjectOrphanNodeCount, RenderTotalObjectsInFrame, RenderTotalPrimitivesInFrame, RenderTotalDrawCallsInFrame, RenderVideoMemUsed, RenderTextureMemUsed, RenderBufferMemUsed }
	/// <summary>
	/// Only TimeFps, a fixed 60, and ObjectNodeCount return data here; every other monitor reads 0.
	/// </summary>
	public static double GetMonitor(Monitor monitor) => monitor switch
	{
		Monitor.TimeFps => 60,
		Monitor.ObjectNodeCount => SceneTree.Current?.Nodes().Count() ?? 0,
		_ => 0,
	};
}

public partial class TlsOptions : RefCounted
{
	/// <summary>
	/// Arguments are ignored, and SetTlsOptions and ConnectToUrl below discard the options anyway.
	/// </summary>
	public static TlsOptions Client(GodotObject trustedChain = null, string commonNameOverride = "") => new();
	public static TlsOptions ClientUnsafe(GodotObject trustedChain = null) => new();
}

public partial class HttpClient : RefCounted
{
	public enum Method { Get, Head, Post, Put, Delete, Options, Trace, Connect, Patch, Max }
	public enum Status { Disconnected, Resolving, CantResolve, Connecting, CantConnect, Connected, Requesting, Body, ConnectionError, TlsHandshakeError }
}

/// <summary>Sends the request with System.Net.Http; RequestCompleted is emitted on the main thread during a frame.</summary>
public partial class HttpRequest : Node
{
	public new class SignalName : Node.SignalName { public static readonly StringName RequestCompleted = "request_completed"; }
	public enum Result { Success, ChunkedBodySizeMismatch, CantConnect, CantResolve, ConnectionError, TlsHandshakeError, NoResponse, BodySizeLimitExceeded, BodyDecompressFailed, RequestFailed, DownloadFileCantOpen, DownloadFileWriteError, RedirectLimitReached, Timeout }
	public delegate void RequestCompletedEventHandler(long result, long responseCode, string[] headers, byte[] body);
	public event RequestCompletedEventHandler RequestCompleted { add => AddSignal(SignalName.RequestCompleted, value); remove => RemoveSignal(SignalName.RequestCompleted, value); }
	/// <summary>
	/// Redirects are capped at 8 regardless of MaxRedirects, and AcceptGzip, UseThreads and
	/// DownloadFile below have no effect, whereas Godot honors each of them.
	/// </summary>
	static readonly NetHttp.HttpClient Client = new(new NetHttp.SocketsHttpHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 8 }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
	CancellationTokenSource _cancel;
	public int BodySizeLimit { get; set; } = -1;
	public int MaxRedirects { get; set; } = 8;
	public double Timeout { get; set; }
	public bool UseThreads { get; set; }
	public bool AcceptGzip { get; set; } = true;
	public string DownloadFile { get; set; } = "";
	public void SetTlsOptions(TlsOptions clientOptions) { }
	/// <summary>
	/// Reports only Requesting or Disconnected, never Godot's intermediate states such as Resolving
	/// or Connecting.
	/// </summary>
	public HttpClient.Status GetHttpClientStatus() => _cancel != null ? HttpClient.Status.Requesting : HttpClient.Status.Disconnected;

	public Error Request(string url, string[] customHeaders = null, HttpClient.Method method = HttpClient.Method.Get, string requestData = "") =>
		RequestRaw(url, customHeaders, method, string.IsNullOrEmpty(requestData) ? null : Encoding.UTF8.GetBytes(requestData));
	public Error RequestRaw(string url, string[] customHeaders = null, HttpClient.Method method = HttpClient.Method.Get, byte[] requestDataRaw = null)
	{
		if (_cancel != null) return Error.Busy;
		if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return Error.InvalidParameter;
		var cancel = _cancel = Timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(Timeout)) : new CancellationTokenSource();
		var message = new NetHttp.HttpRequestMessage(new NetHttp.HttpMethod(method.ToString().ToUpperInvariant()), uri);
		string contentType = null;
		foreach (var header in customHeaders ?? Array.Empty<string>())
		{
			var colon = header.IndexOf(':');
			if (colon <= 0) continue;
			var name = header[..colon].Trim(); var value = header[(colon + 1)..].Trim();
			if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = value;
			else message.Headers.TryAddWithoutValidation(name, value);
		}
		if (requestDataRaw != null || method is HttpClient.Method.Post or HttpClient.Method.Put or HttpClient.Method.Patch)
		{
			message.Content = new NetHttp.ByteArrayContent(requestDataRaw ?? Array.Empty<byte>());
			if (contentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
		}
		var limit = BodySizeLimit;
		Task.Run(async () =>
		{
			Result result = Result.Success; long code = 0; string[] headers = Array.Empty<string>(); byte[] body = Array.Empty<byte>();
			try
			{
				using var response = await Client.SendAsync(message, cancel.Token);
				code = (long)response.StatusCode;
				headers = response.Headers.Concat(response.Content.Headers).SelectMany(h => h.Value.Select(v => $"{h.Key}: {v}")).ToArray();
				body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
				if (limit >= 0 && body.Length > limit) { result = Result.BodySizeLimitExceeded; body = Array.Empty<byte>(); }
			}
			catch (OperationCanceledException) { result = Result.Timeout; }
			catch (NetHttp.HttpRequestException e) { result = e.HttpRequestError == NetHttp.HttpRequestError.NameResolutionError ? Result.CantResolve : Result.CantConnect; }
			catch (Exception) { result = Result.ConnectionError; }
			GodotSynchronizationContext.Posted.Enqueue((_ => Complete(cancel, result, code, headers, body), null));
		});
		return Error.Ok;
	}
	void Complete(CancellationTokenSource cancel, Result result, long code, string[] headers, byte[] body)
	{
		if (_cancel != cancel || Freed) return;
		_cancel = null;
		if (cancel.IsCancellationRequested && result == Result.Timeout && Timeout <= 0) return;
		EmitSignal(SignalName.RequestCompleted, (long)result, code, headers, body);
	}
	public void CancelRequest()
	{
		var cancel = _cancel;
		_cancel = null;
		cancel?.Cancel();
	}
}

public partial class PacketPeer : RefCounted
{
	public virtual int GetAvailablePacketCount() => 0;
	public virtual byte[] GetPacket() => Array.Empty<byte>();
}

/// <summary>A WebSocket client over System.Net.WebSockets: state and packets advance when Poll is called.</summary>
public partial class WebSocketPeer : PacketPeer
{
	public enum State { Connecting, Open, Closing, Closed }
	public enum WriteMode { Text, Binary }
	ClientWebSocket _socket;
	CancellationTokenSource _cancel;
	readonly ConcurrentQueue<(byte[] Data, bool Text)> _incoming = new();
	readonly Queue<(byte[] Data, bool Text)> _available = new();
	Task _sending = Task.CompletedTask;
	State _state = State.Closed;
	/// <summary>
	/// Abnormal ends are recorded as 1006 here, whereas Godot's GetCloseCode gives -1 when the
	/// connection was not closed cleanly.
	/// </summary>
	volatile int _closeCode = -1;
	string _closeReason = "";
	bool _lastWasText;
	public int InboundBufferSize { get; set; } = 65535;
	public int OutboundBufferSize { get; set; } = 65535;
	public int MaxQueuedPackets { get; set; } = 4096;
	public string[] HandshakeHeaders { get; set; } = Array.Empty<string>();
	public string[] SupportedProtocols { get; set; } = Array.Empty<string>();
	/// <summary>
	/// HeartbeatInterval, OutboundBufferSize and MaxQueuedPackets are stored but never used, so no
	/// pings are sent and the packet queue is unbounded.
	/// </summary>
	public double HeartbeatInterval { get; set; }

	public Error ConnectToUrl(string url, TlsOptions tlsClientOptions = null)
	{
		if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("ws" or "wss")) return Error.InvalidParameter;
		Close();
		var socket = _socket = new ClientWebSocket();
		foreach (var header in HandshakeHeaders)
		{
			var colon = header.IndexOf(':');
			if (colon > 0) socket.Options.SetRequestHeader(header[..colon].Trim(), header[(colon + 1)..].Trim());
		}
		foreach (var protocol in SupportedProtocols) socket.Options.AddSubProtocol(protocol);
		var cancel = _cancel = new CancellationTokenSource();
		_state = State.Connecting; _closeCode = -1; _closeReason = "";
		_incoming.Clear(); _available.Clear();
		_sending = Task.Run(async () =>
		{
			try { await socket.ConnectAsync(uri, cancel.Token); }
			catch (Exception) { _closeCode = 1006; return; }
			_ = Task.Run(() => Receive(socket, cancel.Token));
		});
		return Error.Ok;
	}
	async Task Receive(ClientWebSocket socket, CancellationToken token)
	{
		var buffer = new byte[Math.Max(4096, InboundBufferSize)];
		try
		{
			while (socket.State == WebSocketState.Open)
			{
				using var message = new System.IO.MemoryStream();
				WebSocketReceiveResult result;
				do
				{
					result = await socket.ReceiveAsync(buffer, token);
					message.Write(buffer, 0, result.Count);
				} while (!result.EndOfMessage);
				if (result.MessageType == WebSocketMessageType.Close)
				{
					_closeReason = socket.CloseStatusDescription ?? "";
					_closeCode = (int)(socket.CloseStatus ?? WebSocketCloseStatus.NormalClosure);
					if (socket.State == WebSocketState.CloseReceived) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
					return;
				}
				_incoming.Enqueue((message.ToArray(), result.MessageType == WebSocketMessageType.Text));
			}
		}
		catch (Exception) { if (_closeCode < 0) _closeCode = 1006; }
	}

	public void Poll()
	{
		if (_socket == null) return;
		while (_incoming.TryDequeue(out var packet)) _available.Enqueue(packet);
		_state = _socket.State switch
		{
			WebSocketState.None or WebSocketState.Connecting => _closeCode >= 0 ? State.Closed : State.Connecting,
			WebSocketState.Open => State.Open,
			WebSocketState.CloseSent or WebSocketState.CloseReceived => State.Closing,
			_ => State.Closed,
		};
		if (_state == State.Closed && _closeCode < 0) _closeCode = 1006;
	}
	public State GetReadyState() => _state;
	public override int GetAvailablePacketCount() => _available.Count;
	public override byte[] GetPacket()
	{
		if (!_available.TryDequeue(out var packet)) return Array.Empty<byte>();
		_lastWasText = packet.Text;
		return packet.Data;
	}
	public bool WasStringPacket() => _lastWasText;
	public int GetCloseCode() => _closeCode;
	public string GetCloseReason() => _closeReason;
	/// <summary>
	/// Always empty, whereas Godot returns the URL passed to ConnectToUrl.
	/// </summary>
	public string GetRequestedUrl() => "";
	public Error SendText(string message) => Send(Encoding.UTF8.GetBytes(message ?? ""), WriteMode.Text);
	public Error PutPacket(byte[] buffer) => Send(buffer, WriteMode.Binary);
	public Error Send(byte[] message, WriteMode writeMode = WriteMode.Binary)
	{
		var socket = _socket;
		if (socket == null || _state != State.Open) return Error.Unconfigured;
		var type = writeMode == WriteMode.Text ? WebSocketMessageType.Text : WebSocketMessageType.Binary;
		var token = _cancel.Token;
		_sending = _sending.ContinueWith(async _ =>
		{
			try { await socket.SendAsync(message, type, true, token); } catch (Exception) { }
		}).Unwrap();
		return Error.Ok;
	}
	public void Close(int code = 1000, string reason = "")
	{
		var socket = _socket;
		if (socket == null) return;
		if (socket.State == WebSocketState.Open)
		{
			_state = State.Closing;
			_sending = _sending.ContinueWith(async _ =>
			{
				try { await socket.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None); } catch (Exception) { }
			}).Unwrap();
		}
		else
		{
			_cancel?.Cancel();
			_state = State.Closed;
			_socket = null;
		}
	}
}
