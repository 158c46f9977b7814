using Godot;

namespace Selmeza.Native;

// Touch support for stock Godot controls. Added as a child of a
// ScrollContainer, LineEdit or TextEdit, it tracks one finger on the parent.
// On a ScrollContainer, a drag past a small threshold scrolls the container by
// the finger's movement and marks the input as handled; shorter movements are
// left to the children.
//
// On an editable LineEdit / TextEdit, holding the finger still opens the stock
// context menu; a drag cancels the long press, so it never collides with
// scrolling.
public partial class TouchUi : Node
{
    Control _control;  // the ScrollContainer or text-input node watched here
    int _finger = -1;  // the tracked finger; -1 = none
    Vector2 _origin;
    bool _dragging;
    bool _notified;
    double _held;
    bool _menuOpened;

    // The control is drawn (visible in its own subtree) and its on-screen rect,
    // after every scale / zoom between it and the root, contains the point.
    bool Contains(Vector2 position)
    {
        if (!_control.IsVisibleInTree())
            return false;
        for (Control item = _control; item != null; item = item.GetParent() as Control)
            // Clipping ancestors bound the hit area as well: what lies outside
            // them is not drawn.
            if (item == _control || item.ClipContents)
            {
                var rect = new Rect2(Vector2.Zero, item.Size);
                // Maps the global touch point into the item's local space, so any scale or
                // rotation on the way is undone before the bounds test.
                if (!rect.HasPoint(item.GetGlobalTransformWithCanvas().AffineInverse() * position))
                    return false;
            }
        return true;
    }

    public override void _Ready()
    {
        _control = GetParent<Control>();
    }

    public override void _Input(InputEvent input)
    {
        switch (input)
        {
            // Only one finger is tracked at a time; a second touch is ignored until the first one
            // lifts or is dropped.
            case InputEventScreenTouch touch when touch.Pressed && _finger < 0 && Contains(touch.Position):
                // Nested in an inner scroll area? Leave the touch to it, or the
                // outer container would scroll instead of the inner one.
                if (_control is ScrollContainer && HasInnerScroll(_control, touch.Position))
                    return;
                _finger = touch.Index;
                _origin = touch.Position;
                _held = 0;
                _dragging = false;
                _notified = false;
                _menuOpened = false;
                return;
            // Releases of untracked fingers fall through untouched.
            case InputEventScreenTouch touch when !touch.Pressed && touch.Index == _finger:
                if (_notified)
                    // The scroll this finger began ends when it lifts.
                    _control.PropagateNotification((int)Control.NotificationScrollEnd);
                _finger = -1;
                return;
            case InputEventScreenDrag drag when drag.Index == _finger:
                // The first noticeable movement (not the smallest, which reads
                // shaky detectors as a scroll drag) turns the long press into
                // a scroll.
                float scale = _control.GetGlobalTransformWithCanvas().Scale.Y;
                // The threshold grows with the canvas scale so it stays about the same on screen:
                // at scale 2 it is 24 px, and below scale 1 it stays at 12 px.
                if (drag.Position.DistanceTo(_origin) > 12f * Mathf.Max(1f, scale))
                    _dragging = true;
                if (_dragging && _control is ScrollContainer scroll)
                {
                    if (!_notified)
                    {
                        _notified = true;
                        // Announced once, to the container and its children.
                        scroll.PropagateNotification((int)Control.NotificationScrollBegin);
                    }
                    // Horizontal scrolling is used only when vertical scrolling is disabled;
                    // otherwise the drag's X movement is ignored.
                    if (scroll.VerticalScrollMode == ScrollContainer.ScrollMode.Disabled)
                        scroll.ScrollHorizontal -= (int)Mathf.Round(drag.Relative.X / Mathf.Max(0.1f, scale));
                    else
                        scroll.ScrollVertical -= (int)Mathf.Round(drag.Relative.Y / Mathf.Max(0.1f, scale));
                    // Marking the drag handled keeps children from also acting on a finger that is
                    // scrolling.
                    GetViewport().SetInputAsHandled();
                }
                return;
        }
    }

    // A ScrollContainer nested (directly or indirectly) under node whose own rect
    // contains position.
    static bool HasInnerScroll(Node node, Vector2 position)
    {
        // Searches the whole subtree depth-first and stops at the first visible ScrollContainer
        // under the point.
        foreach (Node child in node.GetChildren())
        {
            if (child is ScrollContainer scroll && scroll.IsVisibleInTree())
            {
                var inner = new Rect2(Vector2.Zero, scroll.Size);
                if (inner.HasPoint(scroll.GetGlobalTransformWithCanvas().AffineInverse() * position))
                    return true;
            }
            if (HasInnerScroll(child, position))
                return true;
        }
        return false;
    }

    public override void _Process(double delta)
    {
        // Once the finger has dragged, the hold timer stops for good until a new touch begins.
        if (_finger < 0 || _dragging || _menuOpened || !_control.IsVisibleInTree())
            return;
        _held += delta;
        // The finger must stay still for 0.55 seconds before the menu opens.
        if (_held < 0.55)
            return;
        // LineEdit / TextEdit long press -> the stock context menu.
        PopupMenu menu = _control switch
        {
            LineEdit line when line.Editable => line.GetMenu(),
            TextEdit text when text.Editable => text.GetMenu(),
            _ => null,
        };
        if (menu == null)
            return;
        // Set before opening so the menu opens only once per press.
        _menuOpened = true;
        _control.GrabFocus();
        // The popup is anchored at the touch origin with a zero-size rect; the cast drops any
        // fractional part.
        menu.Popup(new Rect2I((Vector2I)_origin, Vector2I.Zero));
    }

    public override void _Notification(int what)
    {
        // A scroll beginning in an enclosing container (47, propagated down to
        // this node) cancels the long press of a text input; a ScrollContainer
        // keeps its finger.
        if (what == Control.NotificationScrollBegin && !(_control is ScrollContainer))
            _finger = -1;
        // The application losing focus (2017) or being paused (2015) drops the
        // tracked finger.
        if (what == NotificationApplicationFocusOut || what == NotificationApplicationPaused)
            _finger = -1;
    }

    // Gives a ScrollContainer or text-input node a TouchUi child; the child is
    // added deferred.
    public static void Attach(Node node)
    {
        if (node is ScrollContainer || node is LineEdit || node is TextEdit)
            node.CallDeferred(Node.MethodName.AddChild, new TouchUi());
    }
}
