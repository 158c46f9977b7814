// Stand-in for the Godot engine (GodotSharp 4.4): textures, images, audio (silent), resource loading, files and project settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Godot;

public partial class Texture : Resource { }
public partial class Texture2D : Texture
{
	public virtual int GetWidth() => 0;
	public virtual int GetHeight() => 0;
	public Vector2 GetSize() => new(GetWidth(), GetHeight());
	public virtual Image GetImage() => Image.CreateEmpty(Math.Max(1, GetWidth()), Math.Max(1, GetHeight()), false, Image.Format.Rgba8);
}
public partial class ImageTexture : Texture2D
{
	Image _image;
	public static ImageTexture CreateFromImage(Image image) => new() { _image = image };
	public void SetImage(Image image) => _image = image;
	public void Update(Image image) => _image = image;
	public override int GetWidth() => _image?.GetWidth() ?? 0;
	public override int GetHeight() => _image?.GetHeight() ?? 0;
	public override Image GetImage() => _image ?? base.GetImage();
}
/// <summary>A texture loaded from a file, or the blank placeholder that stands in for missing art.</summary>
public partial class CompressedTexture2D : Texture2D
{
	internal int Width, Height;
	public override int GetWidth() => Width;
	public override int GetHeight() => Height;
}
public partial class AtlasTexture : Texture2D
{
	public Texture2D Atlas { get; set; }
	public Rect2 Region { get; set; }
	public Rect2 Margin { get; set; }
	public bool FilterClip { get; set; }
	public override int GetWidth() => (int)Region.Size.X;
	public override int GetHeight() => (int)Region.Size.Y;
}
public partial class Gradient : Resource
{
	public enum InterpolationModeEnum { Linear, Constant, Cubic }
	public Color[] Colors { get; set; } = { new(0, 0, 0), new(1, 1, 1) };
	public float[] Offsets { get; set; } = { 0, 1 };
	public InterpolationModeEnum InterpolationMode { get; set; }
	public void SetColor(int point, Color color) { var c = Colors.ToArray(); if (point >= 0 && point < c.Length) { c[point] = color; Colors = c; } }
	public void SetOffset(int point, float offset) { var o = Offsets.ToArray(); if (point >= 0 && point < o.Length) { o[point] = offset; Offsets = o; } }
	public void AddPoint(float offset, Color color) { Offsets = Offsets.Append(offset).ToArray(); Colors = Colors.Append(color).ToArray(); }
	public int GetPointCount() => Offsets.Length;
}
public partial class GradientTexture2D : Texture2D
{
	public enum FillEnum { Linear, Radial, Square }
	public Gradient Gradient { get; set; }
	public int Width { get; set; } = 64;
	public int Height { get; set; } = 64;
	public Vector2 FillFrom { get; set; }
	public Vector2 FillTo { get; set; } = new(1, 0);
	public FillEnum Fill { get; set; }
	public override int GetWidth() => Width;
	public override int GetHeight() => Height;
}
public partial class ViewportTexture : Texture2D
{
	readonly Viewport _viewport;
	public ViewportTexture() { }
	internal ViewportTexture(Viewport viewport) { _viewport = viewport; }
	public override int GetWidth() => (int)(_viewport?.GetVisibleRect().Size.X ?? 0);
	public override int GetHeight() => (int)(_viewport?.GetVisibleRect().Size.Y ?? 0);
}

/// <summary>Pixels in memory (RGBA8); the pixel buffer is made on first use.</summary>
public partial class Image : Resource
{
	public enum Format { L8, La8, R8, Rg8, Rgb8, Rgba8, Rgba4444, Rgb565, Rf, Rgf, Rgbf, Rgbaf }
	public const int MaxWidth = 16777216, MaxHeight = 16777216;
	int _width, _height;
	byte[] _data;
	Format _format = Format.Rgba8;
	byte[] Data => _data ??= new byte[_width * _height * 4];
	public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) => new() { _width = width, _height = height, _format = format };
	/// <summary>
	/// Data whose length is not width × height × 4 is dropped silently, whatever the format, and
	/// the image starts blank; Godot reports an error when the size does not match the format.
	/// </summary>
	public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data) => new() { _width = width, _height = height, _format = format, _data = data.Length == width * height * 4 ? data : null };
	public int GetWidth() => _width;
	public int GetHeight() => _height;
	public Vector2I GetSize() => new(_width, _height);
	public Format GetFormat() => _format;
	public bool IsEmpty() => _width == 0 || _height == 0;
	public bool IsCompressed() => false;
	public Error Decompress() => Error.Ok;
	/// <summary>
	/// Convert here only changes the reported format, and the buffer stays four bytes per pixel;
	/// Godot rewrites the pixel data in the new format.
	/// </summary>
	public void Convert(Format format) => _format = format;
	/// <summary>
	/// FixAlphaEdges and GenerateMipmaps change nothing here, whereas Godot edits the edge pixels
	/// and builds mipmaps.
	/// </summary>
	public void FixAlphaEdges() { }
	public Error GenerateMipmaps(bool renormalize = false) => Error.Ok;
	/// <summary>
	/// Resize here throws the pixels away and leaves a blank image of the new size, where Godot
	/// resamples the old picture.
	/// </summary>
	public void Resize(int width, int height, int interpolation = 1) { _width = width; _height = height; _data = null; }
	public byte[] GetData() => Data.ToArray();
	public void Fill(Color color) { for (var y = 0; y < _height; y++) for (var x = 0; x < _width; x++) SetPixel(x, y, color); }
	public void SetPixel(int x, int y, Color color)
	{
		if (x < 0 || y < 0 || x >= _width || y >= _height) return;
		var i = (y * _width + x) * 4; var d = Data;
		d[i] = color.R8; d[i + 1] = color.G8; d[i + 2] = color.B8; d[i + 3] = color.A8;
	}
	public void SetPixelv(Vector2I point, Color color) => SetPixel(point.X, point.Y, color);
	public Color GetPixel(int x, int y)
	{
		if (x < 0 || y < 0 || x >= _width || y >= _height || _data == null) return new Color(0, 0, 0, 0);
		var i = (y * _width + x) * 4;
		return Color.Color8(_data[i], _data[i + 1], _data[i + 2], _data[i + 3]);
	}
	public void BlitRect(Image src, Rect2I srcRect, Vector2I dst)
	{
		if (src?._data == null) return;
		for (var y = 0; y < srcRect.Size.Y; y++)
			for (var x = 0; x < srcRect.Size.X; x++)
			{
				int sx = srcRect.Position.X + x, sy = srcRect.Position.Y + y, dx = dst.X + x, dy = dst.Y + y;
				if (sx < 0 || sy < 0 || sx >= src._width || sy >= src._height || dx < 0 || dy < 0 || dx >= _width || dy >= _height) continue;
				Array.Copy(src._data, (sy * src._width + sx) * 4, Data, (dy * _width + dx) * 4, 4);
			}
	}
	/// <summary>Reads the picture's size from its width/height (or viewBox); nothing is rendered.</summary>
	public Error LoadSvgFromString(string svgStr, float scale = 1f)
	{
		var (w, h) = ResourceLoader.SvgSize(svgStr);
		_width = Math.Max(1, (int)Math.Round(w * scale)); _height = Math.Max(1, (int)Math.Round(h * scale)); _data = null;
		return Error.Ok;
	}
	/// <summary>
	/// Load here reads only the width and height from the PNG header or the SVG attributes and
	/// leaves the pixels blank, where Godot decodes the picture.
	/// </summary>
	public Error Load(string path)
	{
		var file = ProjectSettings.GlobalizePath(path);
		if (!File.Exists(file)) return Error.FileNotFound;
		var (w, h) = ResourceLoader.ImageSize(file);
		_width = w; _height = h; _data = null;
		return Error.Ok;
	}
	/// <summary>
	/// A file that is missing gives a 0×0 image here, where Godot returns null.
	/// </summary>
	public static Image LoadFromFile(string path) { var image = new Image(); image.Load(path); return image; }
	public Error SavePng(string path)
	{
		try
		{
			var file = ProjectSettings.GlobalizePath(path);
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
			File.WriteAllBytes(file, SavePngToBuffer());
			return Error.Ok;
		}
		catch (IOException) { return Error.FileCantWrite; }
	}
	static uint Crc32(byte[] data)
	{
		var crc = 0xFFFFFFFFu;
		foreach (var b in data)
		{
			crc ^= b;
			for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
		}
		return ~crc;
	}
	public byte[] SavePngToBuffer()
	{
		using var png = new MemoryStream();
		void Chunk(string type, byte[] body)
		{
			var len = BitConverter.GetBytes(body.Length); Array.Reverse(len); png.Write(len);
			var typed = Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
			png.Write(typed);
			var crc = BitConverter.GetBytes(Crc32(typed)); Array.Reverse(crc); png.Write(crc);
		}
		png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
		var header = new byte[13];
		header[0] = (byte)(_width >> 24); header[1] = (byte)(_width >> 16); header[2] = (byte)(_width >> 8); header[3] = (byte)_width;
		header[4] = (byte)(_height >> 24); header[5] = (byte)(_height >> 16); header[6] = (byte)(_height >> 8); header[7] = (byte)_height;
		header[8] = 8; header[9] = 6;
		Chunk("IHDR", header);
		using (var raw = new MemoryStream())
		{
			using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
				for (var y = 0; y < _height; y++) { z.WriteByte(0); z.Write(Data, y * _width * 4, _width * 4); }
			Chunk("IDAT", raw.ToArray());
		}
		Chunk("IEND", Array.Empty<byte>());
		return png.ToArray();
	}
}

public partial class AudioStream : Resource
{
	/// <summary>
	/// Every stream here reports a length of zero.
	/// </summary>
	public virtual double GetLength() => 0;
}
public partial class AudioStreamMP3 : AudioStream { public bool Loop { get; set; } public byte[] Data { get; set; } = Array.Empty<byte>(); }
public partial class AudioStreamWav : AudioStream
{
	public enum FormatEnum { Format8Bits, Format16Bits, ImaAdpcm, Qoa }
	public enum LoopModeEnum { Disabled, Forward, PingPong, Backward }
	public byte[] Data { get; set; } = Array.Empty<byte>();
	public FormatEnum Format { get; set; }
	public int MixRate { get; set; } = 44100;
	public bool Stereo { get; set; }
	public LoopModeEnum LoopMode { get; set; }
}
/// <summary>Plays nothing: there is no audio device.</summary>
public partial class AudioStreamPlayer : Node
{
	public new class SignalName : Node.SignalName { public static readonly StringName Finished = "finished"; }
	public event Action Finished { add => AddSignal(SignalName.Finished, value); remove => RemoveSignal(SignalName.Finished, value); }
	public AudioStream Stream { get; set; }
	public float VolumeDb { get; set; }
	public float PitchScale { get; set; } = 1;
	public bool Autoplay { get; set; }
	public StringName Bus { get; set; } = "Master";
	public bool Playing { get; private set; }
	/// <summary>
	/// Play here only marks the player as playing when a stream is set, and no sound is made;
	/// playback never ends on its own, so Finished is never raised and the position stays 0.
	/// </summary>
	public void Play(float fromPosition = 0f) => Playing = Stream != null;
	public void Stop() => Playing = false;
	public float GetPlaybackPosition() => 0;
}
public static class AudioServer
{
	static readonly Dictionary<int, bool> Mute = new();
	static readonly Dictionary<int, float> Volume = new();
	public static bool IsBusMute(int busIdx) => Mute.GetValueOrDefault(busIdx);
	public static void SetBusMute(int busIdx, bool enable) => Mute[busIdx] = enable;
	/// <summary>
	/// Only "Master" has an index here, and any other bus name gives -1, even one that Godot's bus
	/// layout defines.
	/// </summary>
	public static int GetBusIndex(StringName busName) => busName == "Master" ? 0 : -1;
	public static void SetBusVolumeDb(int busIdx, float volumeDb) => Volume[busIdx] = volumeDb;
	public static float GetBusVolumeDb(int busIdx) => Volume.GetValueOrDefault(busIdx);
}

public static class ResourceLoader
{
	public enum CacheMode { Ignore, Reuse, Replace, IgnoreDeep, ReplaceDeep }
	/// <summary>Width and height of missing art.</summary>
	public static readonly Vector2I PlaceholderSize = new(64, 64);
	static readonly Dictionary<string, Resource> Cache = new();
	static readonly string[] Pictures = { ".svg", ".png", ".jpg", ".jpeg", ".webp" };
	static readonly string[] Sounds = { ".mp3", ".ogg", ".wav" };

	public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));
	public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
	{
		var hint = typeof(Texture).IsAssignableFrom(typeof(T)) ? "Texture2D" : typeof(AudioStream).IsAssignableFrom(typeof(T)) ? "AudioStream" : typeHint;
		return Load(path, hint, cacheMode) as T;
	}
	/// <summary>
	/// Godot returns null for a missing file, but here a missing picture loads as a PlaceholderSize
	/// texture and a sound path gives an empty stream whether or not the file exists; any other
	/// file that exists loads as a plain Resource, with nothing parsed.
	/// </summary>
	public static Resource Load(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse)
	{
		if (cacheMode == CacheMode.Reuse && Cache.TryGetValue(path, out var cached)) return cached;
		var file = ProjectSettings.GlobalizePath(path);
		var ext = Path.GetExtension(path).ToLowerInvariant();
		Resource resource;
		if (typeHint == "Texture2D" || Pictures.Contains(ext))
		{
			var (w, h) = File.Exists(file) ? ImageSize(file) : (PlaceholderSize.X, PlaceholderSize.Y);
			resource = new CompressedTexture2D { Width = w, Height = h };
		}
		else if (typeHint == "AudioStream" || Sounds.Contains(ext)) resource = ext == ".wav" ? new AudioStreamWav() : new AudioStreamMP3();
		else if (File.Exists(file)) resource = new Resource();
		else { GD.PushError($"Resource file not found: {path}"); return null; }
		resource.ResourcePath = path;
		if (cacheMode != CacheMode.Ignore) Cache[path] = resource;
		return resource;
	}

	internal static (int, int) ImageSize(string file)
	{
		try
		{
			if (file.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) return SvgSize(File.ReadAllText(file));
			var head = new byte[24];
			using (var s = File.OpenRead(file)) s.ReadExactly(head, 0, Math.Min(24, (int)s.Length));
			if (head[0] == 137 && head[1] == 80)
				return ((head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19], (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23]);
		}
		catch (Exception e) when (e is IOException or EndOfStreamException) { }
		return (PlaceholderSize.X, PlaceholderSize.Y);
	}
	internal static (int, int) SvgSize(string svg)
	{
		var tag = Regex.Match(svg ?? "", @"<svg\b[^>]*>", RegexOptions.Singleline).Value;
		double Attr(string name)
		{
			var m = Regex.Match(tag, $@"\b{name}\s*=\s*[""']\s*([0-9.]+)");
			return m.Success ? double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
		}
		double w = Attr("width"), h = Attr("height");
		if (w <= 0 || h <= 0)
		{
			var box = Regex.Match(tag, @"viewBox\s*=\s*[""']\s*[-0-9.]+[\s,]+[-0-9.]+[\s,]+([0-9.]+)[\s,]+([0-9.]+)");
			if (box.Success) { w = double.Parse(box.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture); h = double.Parse(box.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture); }
		}
		return w > 0 && h > 0 ? ((int)Math.Round(w), (int)Math.Round(h)) : (PlaceholderSize.X, PlaceholderSize.Y);
	}
}

public static class ProjectSettings
{
	/// <summary>The folder user:// stands for (the host sets it from --user-dir).</summary>
	public static string UserDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "selmeza-host");
	/// <summary>The folder res:// stands for: the client project's folder.</summary>
	public static string ResDir { get; set; } = FindResDir();
	static readonly Dictionary<string, Variant> Settings = new()
	{
		["application/config/name"] = "Selmeza",
		["application/config/version"] = "0.1.0",
	};
	static string FindResDir()
	{
		foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
			for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
			{
				var candidate = Path.Combine(dir.FullName, "003_SelmezaNative");
				if (File.Exists(Path.Combine(candidate, "Selmeza.Native.csproj"))) return candidate;
				if (File.Exists(Path.Combine(dir.FullName, "Selmeza.Native.csproj"))) return dir.FullName;
			}
		return Directory.GetCurrentDirectory();
	}
	public static string GlobalizePath(string path)
	{
		if (path == null) return null;
		if (path.StartsWith("user://")) return Path.Combine(UserDir, path["user://".Length..]);
		if (path.StartsWith("res://")) return Path.Combine(ResDir, path["res://".Length..]);
		return path;
	}
	public static string LocalizePath(string path)
	{
		var full = Path.GetFullPath(path);
		if (full.StartsWith(Path.GetFullPath(ResDir))) return "res://" + Path.GetRelativePath(ResDir, full).Replace('\\', '/');
		if (full.StartsWith(Path.GetFullPath(UserDir))) return "user://" + Path.GetRelativePath(UserDir, full).Replace('\\', '/');
		return path;
	}
	public static Variant GetSetting(string name, Variant defaultValue = default) => Settings.TryGetValue(name, out var v) ? v : defaultValue;
	public static Variant GetSettingWithOverride(StringName name) => GetSetting(name);
	public static void SetSetting(string name, Variant value) => Settings[name] = value;
	public static bool HasSetting(string name) => Settings.ContainsKey(name);
}

public partial class FileAccess : RefCounted
{
	public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }
	FileStream _stream;
	static Error _lastError;
	public static Error GetOpenError() => _lastError;
	public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));
	public static string GetFileAsString(string path)
	{
		var file = ProjectSettings.GlobalizePath(path);
		if (!File.Exists(file)) { _lastError = Error.FileNotFound; return ""; }
		_lastError = Error.Ok;
		return File.ReadAllText(file);
	}
	public static byte[] GetFileAsBytes(string path)
	{
		var file = ProjectSettings.GlobalizePath(path);
		if (!File.Exists(file)) { _lastError = Error.FileNotFound; return Array.Empty<byte>(); }
		_lastError = Error.Ok;
		return File.ReadAllBytes(file);
	}
	public static FileAccess Open(string path, ModeFlags flags)
	{
		var file = ProjectSettings.GlobalizePath(path);
		try
		{
			if (flags == ModeFlags.Read && !File.Exists(file)) { _lastError = Error.FileNotFound; return null; }
			if (flags != ModeFlags.Read) Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
			var mode = flags switch { ModeFlags.Read => FileMode.Open, ModeFlags.ReadWrite => FileMode.Open, _ => FileMode.Create };
			var access = flags switch { ModeFlags.Read => System.IO.FileAccess.Read, ModeFlags.Write => System.IO.FileAccess.Write, _ => System.IO.FileAccess.ReadWrite };
			_lastError = Error.Ok;
			return new FileAccess { _stream = new FileStream(file, mode, access) };
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _lastError = Error.FileCantOpen; return null; }
	}
	/// <summary>
	/// skipCr is ignored here, so carriage returns stay in the text.
	/// </summary>
	public string GetAsText(bool skipCr = false) { _stream.Position = 0; return new StreamReader(_stream, leaveOpen: true).ReadToEnd(); }
	public byte[] GetBuffer(long length) { var buffer = new byte[length]; var n = _stream.Read(buffer, 0, (int)length); return buffer[..n]; }
	public ulong GetLength() => (ulong)_stream.Length;
	public bool StoreString(string @string) { var bytes = Encoding.UTF8.GetBytes(@string ?? ""); _stream.Write(bytes); return true; }
	public bool StoreBuffer(byte[] buffer) { _stream.Write(buffer); return true; }
	public void Flush() => _stream.Flush();
	public void Close() { _stream?.Dispose(); _stream = null; }
	protected override void Dispose(bool disposing) { Close(); base.Dispose(disposing); }
}

public partial class DirAccess : RefCounted
{
	public static Error MakeDirRecursiveAbsolute(string path) { Directory.CreateDirectory(ProjectSettings.GlobalizePath(path)); return Error.Ok; }
	public static Error MakeDirAbsolute(string path) => MakeDirRecursiveAbsolute(path);
	public static bool DirExistsAbsolute(string path) => Directory.Exists(ProjectSettings.GlobalizePath(path));
	public static Error RemoveAbsolute(string path)
	{
		var p = ProjectSettings.GlobalizePath(path);
		if (File.Exists(p)) File.Delete(p); else if (Directory.Exists(p)) Directory.Delete(p); else return Error.DoesNotExist;
		return Error.Ok;
	}
	/// <summary>
	/// Only files are moved here, and a directory path returns DoesNotExist, though Godot can
	/// rename directories.
	/// </summary>
	public static Error RenameAbsolute(string from, string to)
	{
		var a = ProjectSettings.GlobalizePath(from); var b = ProjectSettings.GlobalizePath(to);
		if (!File.Exists(a)) return Error.DoesNotExist;
		File.Move(a, b, true);
		return Error.Ok;
	}
	/// <summary>
	/// chmodFlags is ignored here.
	/// </summary>
	public static Error CopyAbsolute(string from, string to, int chmodFlags = -1) { File.Copy(ProjectSettings.GlobalizePath(from), ProjectSettings.GlobalizePath(to), true); return Error.Ok; }
	public static string[] GetFilesAt(string path) { var p = ProjectSettings.GlobalizePath(path); return Directory.Exists(p) ? Directory.GetFiles(p).Select(Path.GetFileName).Order().ToArray() : Array.Empty<string>(); }
	public static string[] GetDirectoriesAt(string path) { var p = ProjectSettings.GlobalizePath(path); return Directory.Exists(p) ? Directory.GetDirectories(p).Select(Path.GetFileName).Order().ToArray() : Array.Empty<string>(); }
}
