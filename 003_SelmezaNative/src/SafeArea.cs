/*
 * Computes the usable viewport area. Insets forced on the command line come first, then the
 * display safe area on Android and iOS, and otherwise the full visible size.
 */
using Godot;
using System;
using System.Linq;

namespace Selmeza.Native
{
    public static class SafeArea
    {
        public static Rect2 For(Viewport viewport)
        {
            var visible = viewport.GetVisibleRect();
            var rect = new Rect2(Vector2.Zero, visible.Size);
            // The slice drops the 14-character "--safe-insets=" prefix.
            var forced = OS.GetCmdlineUserArgs().FirstOrDefault(argument => argument.StartsWith("--safe-insets="))?[14..];
            if (forced is not null)
            {
                var pieces = forced.Split(',');
                // The values are the left, top, right and bottom insets: a 1000x600 viewport with
                // 10,20,30,40 gives (10,20,960,540). A malformed list falls through to platform
                // handling.
                if (pieces.Length == 4 && pieces.All(value => float.TryParse(value, out _))) { var values = pieces.Select(float.Parse).ToArray(); return rect.Intersection(new Rect2(values[0], values[1], Mathf.Max(1, rect.Size.X - values[0] - values[2]), Mathf.Max(1, rect.Size.Y - values[1] - values[3]))); }
            }
            if (OS.GetName() is not ("Android" or "iOS")) return rect;
            var safe = DisplayServer.GetDisplaySafeArea();
            var window = DisplayServer.WindowGetSize();
            if (safe.Size.X <= 0 || safe.Size.Y <= 0 || window.X <= 0 || window.Y <= 0) return rect;
            // Converts window pixels to viewport units. A 2000x1200 window over a 1000x600
            // viewport gives a scale of 0.5, applied after the safe area is made relative to the
            // window.
            var scale = rect.Size / (Vector2)window;
            return rect.Intersection(new Rect2(((Vector2)safe.Position - (Vector2)DisplayServer.WindowGetPosition()) * scale, (Vector2)safe.Size * scale));
        }
    }
}
