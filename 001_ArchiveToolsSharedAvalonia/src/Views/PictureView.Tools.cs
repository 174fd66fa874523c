using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Views;

/// <summary>Which tool is armed on the picture.</summary>
public enum PictureTool { None, Ruler, Crop }

public sealed partial class PictureView
{
    /// <summary>The armed tool; changing it clears the ruler and the crop frame.</summary>
    public PictureTool Tool
    {
        get => _tool;
        set
        {
            // Setting the tool it already is keeps the ruler and the crop frame. Any other tool
            // drops both, even in the middle of a drag.
            if (_tool == value) { return; }
            _tool = value;
            ClearTools();
            // A null cursor falls back to the inherited one until the next pointer move picks the
            // tool's cursor.
            Cursor = null;
        }
    }

    /// <summary>Raised whenever the ruler or the crop frame changes.</summary>
    public event EventHandler? ToolsChanged;

    // ---- the ruler ---------------------------------------------------------

    /// <summary>
    /// The ruler's two ends on the shown picture, or nothing while there is no
    /// ruler or both ends are at one point.
    /// </summary>
    public (Point From, Point To)? Ruler => _rulerFrom is { } from && _rulerTo is { } to && from != to
                                          ? (from, to) : null;

    /// <summary>Degrees against the horizontal, counter-clockwise positive, within (-90°, 90°].</summary>
    public double? RulerAngle
    {
        get
        {
            if (Ruler is not (var f, var t)) { return null; }
            // Atan2 works in view coordinates, where Y points down, so negating it makes upward
            // turns positive. From (0, 0) to (10, -10), Atan2 gives -45°, so the result is 45°.
            // The remainder keeps the angle within (-180°, 180°).
            var a = (-Math.Atan2(t.Y - f.Y, t.X - f.X) * 180 / Math.PI) % 180;
            // A line has no direction, so -135° and 45° are the same ruler. Each angle is folded
            // into (-90°, 90°], and -90° becomes 90°.
            return a > 90 ? a - 180 : a <= -90 ? a + 180 : a;
        }
    }

    /// <summary>The ruler's angle to the nearest horizontal or vertical, within (-45°, 45°].</summary>
    public double? StraightenTurn => RulerAngle is { } a ? Square(a) : null;

    /// <summary>Brings an angle into (-45°, 45°] by whole quarter-turns.</summary>
    public static double Square(double degrees)
    {
        // For example, 100° leaves 10°, 60° becomes -30°, and -45° becomes 45°.
        degrees %= 90;
        return degrees > 45 ? degrees - 90 : degrees <= -45 ? degrees + 90 : degrees;
    }

    // ---- the crop ----------------------------------------------------------

    /// <summary>The crop frame on the shown picture, not the view.</summary>
    public Rect? CropFrame => _cropFrame;

    /// <summary>
    /// The crop frame in whole pixels, covering it, kept on the picture and at
    /// least one pixel each way.
    /// </summary>
    public PixelRect? CropPixels
    {
        get
        {
            if (_cropFrame is not { } frame) { return null; }
            int width = (int)Math.Round(_pictureWidth);
            int height = (int)Math.Round(_pictureHeight);
            // The 1e-6 nudges stop a side that lands a hair past a whole pixel from taking in one
            // more pixel. A Left of 9.9999999 floors to 10, and a Right of 20.0000001 ceils to 20.
            // Math.Clamp throws when its minimum passes its maximum, so this needs a picture of at
            // least one pixel each way.
            int left = Math.Clamp((int)Math.Floor(frame.Left + 1e-6), 0, width - 1);
            int top = Math.Clamp((int)Math.Floor(frame.Top + 1e-6), 0, height - 1);
            // Right is kept at least Left + 1, so a frame thinner than a pixel still yields one
            // pixel.
            int right = Math.Clamp((int)Math.Ceiling(frame.Right - 1e-6), left + 1, width);
            int bottom = Math.Clamp((int)Math.Ceiling(frame.Bottom - 1e-6), top + 1, height);
            return new PixelRect(left, top, right - left, bottom - top);
        }
    }

    /// <summary>
    /// Abandons any drag, restoring what was there before it, and clears the
    /// ruler and the crop frame; <c>false</c> while there was nothing to clear.
    /// </summary>
    public bool GiveUpTool()
    {
        // The restore comes first, so the check below sees the state from before the drag. A ruler
        // that was only just pressed restores to nothing.
        if (_toolDrag != ToolDrag.None) { ToolLost(); }
        if (_rulerFrom is null && _cropFrame is null) { return false; }
        ClearTools();
        return true;
    }

    /// <summary>Puts the ruler and the crop frame down.</summary>
    public void ClearTools()
    {
        // This drops the drag without restoring anything, so a later move finds no drag and does
        // nothing.
        _toolDrag = ToolDrag.None;
        _rulerFrom = _rulerTo = null;
        _cropFrame = null;
        _toolLayer.InvalidateVisual();
        ToolsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The point, clamped onto the picture.</summary>
    private Point KeptOn(Point shown) => new(Math.Clamp(shown.X, 0, _pictureWidth),
                                             Math.Clamp(shown.Y, 0, _pictureHeight));

    private bool OnPicture(Point shown) => shown.X >= 0 && shown.Y >= 0
                                               && shown.X <= _pictureWidth && shown.Y <= _pictureHeight;

    /// <summary>The crop frame, turned into the view it is drawn on.</summary>
    private Rect? FrameOnView => _cropFrame is { } frame ? new Rect(ToView(frame.TopLeft), ToView(frame.BottomRight)) : null;

    /// <summary>Which ruler end is nearer a point on the view, or -1 if neither is near enough.</summary>
    private int EndAt(Point at)
    {
        // Distances are measured on the view, so the reach is EndReach view pixels at any zoom. On
        // a tie, the From end wins.
        if (Ruler is not (var from, var to)) { return -1; }
        var fromOn = Point.Distance(ToView(from), at);
        var toOn = Point.Distance(ToView(to), at);
        return Math.Min(fromOn, toOn) > EndReach ? -1 : fromOn <= toOn ? 0 : 1;
    }

    private bool ToolPress(Point at)
    {
        if (Tool == PictureTool.None || _pictureWidth <= 0) { return false; }
        var shown = FromView(at);
        _pressShown = shown;
        _pressView = at;
        // This snapshot is taken before anything changes, for ToolLost to put back.
        _wasFrom = _rulerFrom;
        _wasTo = _rulerTo;
        _wasFrame = _cropFrame;

        if (Tool == PictureTool.Ruler)
        {
            // Ends are tested before the picture bounds, so an end lying on an edge can be grabbed
            // from just outside the picture.
            if (EndAt(at) is var end && end >= 0)
            {
                _endHeld = end;
            }
            else if (!OnPicture(shown))
            {
                return false;
            }
            else
            {
                // Both ends start at the press, and Ruler reports that as no ruler until the
                // pointer moves. The To end follows the drag.
                _rulerTo = _rulerFrom = shown;
                _endHeld = 1;
            }
            _toolDrag = ToolDrag.RulerEnd;
        }
        else if (FrameOnView is { } frame && (FrameHandles.Under(frame, at) is var (over, edges)
                                           && (over || edges != FrameEdges.None)))
        {
            // A hit on the frame or its edges takes precedence over drawing a new frame inside it.
            _toolDrag = over ? ToolDrag.CropMove : ToolDrag.CropResize;
            _edges = edges;
        }
        else if (OnPicture(shown))
        {
            // An existing frame stays until the pointer moves, so a plain click leaves it as it
            // was.
            _toolDrag = ToolDrag.CropPress;              // a frame is drawn once the pointer moves
        }
        else
        {
            return false;
        }

        Cursor = ToolCursor(at);
        return true;
    }

    private bool ToolMove(Point at)
    {
        if (_toolDrag == ToolDrag.None) { return false; }
        var shown = FromView(at);
        // This turns EndReach view pixels into picture units. At zoom 0.5, a side is at least 20
        // picture pixels. The 1e-9 keeps a zero zoom from dividing by zero.
        double floor = EndReach / Math.Max(_zoom, 1e-9);       // the smallest frame side

        switch (_toolDrag)
        {
            case ToolDrag.RulerEnd:
                if (_endHeld == 0) { _rulerFrom = KeptOn(shown); }
                else { _rulerTo = KeptOn(shown); }
                break;
            // This case must stay before the plain CropPress case. Less than 3 view pixels of
            // travel still counts as a click, and handling it here keeps panning and hover from
            // acting.
            case ToolDrag.CropPress when Point.Distance(at, _pressView) < 3:
                return true;
            case ToolDrag.CropPress:
            case ToolDrag.CropDraw:
                {
                    _toolDrag = ToolDrag.CropDraw;
                    var from = KeptOn(_pressShown);
                    var to = KeptOn(shown);
                    var left = Math.Min(from.X, to.X);
                    var top = Math.Min(from.Y, to.Y);
                    // The width is at least floor but never runs past the right edge. On a
                    // 100-wide picture with floor 10, a press at 98 gives a frame 2 wide.
                    var w = Math.Min(Math.Max(Math.Abs(to.X - from.X), floor), _pictureWidth - left);
                    var h = Math.Min(Math.Max(Math.Abs(to.Y - from.Y), floor), _pictureHeight - top);
                    _cropFrame = new Rect(Math.Min(left, _pictureWidth - w), Math.Min(top, _pictureHeight - h), w, h);
                    break;
                }
            case ToolDrag.CropMove when _wasFrame is { } was:
                {
                    // The offset from the press is applied to the frame as it was, so repeated
                    // moves do not drift. The clamp keeps the whole frame on the picture.
                    var left = Math.Clamp(was.X + shown.X - _pressShown.X, 0, _pictureWidth - was.Width);
                    var top = Math.Clamp(was.Y + shown.Y - _pressShown.Y, 0, _pictureHeight - was.Height);
                    _cropFrame = new Rect(left, top, was.Width, was.Height);
                    break;
                }
            case ToolDrag.CropResize when _wasFrame is { } was:
                {
                    var left = was.Left;
                    var top = was.Top;
                    var right = was.Right;
                    var bottom = was.Bottom;
                    // Each side is worked out from the frame as it was. A dragged side stops floor
                    // short of the opposite side, or at the picture edge where that is nearer.
                    if (_edges.HasFlag(FrameEdges.Left)) { left = Math.Clamp(shown.X, 0, Math.Max(0, right - floor)); }
                    if (_edges.HasFlag(FrameEdges.Right)) { right = Math.Clamp(shown.X, Math.Min(left + floor, _pictureWidth), _pictureWidth); }
                    if (_edges.HasFlag(FrameEdges.Top)) { top = Math.Clamp(shown.Y, 0, Math.Max(0, bottom - floor)); }
                    if (_edges.HasFlag(FrameEdges.Bottom)) { bottom = Math.Clamp(shown.Y, Math.Min(top + floor, _pictureHeight), _pictureHeight); }
                    _cropFrame = new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
                    break;
                }
        }

        _toolLayer.InvalidateVisual();
        ToolsChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private bool ToolRelease(Point at)
    {
        if (_toolDrag == ToolDrag.None) { return false; }
        // The drag is cleared before OnUp releases the capture. The capture-lost call to ToolLost
        // then finds no drag and restores nothing.
        _toolDrag = ToolDrag.None;

        // a ruler shorter than a pixel on the view is dropped
        if (_rulerFrom is { } from && _rulerTo is { } to
         && Point.Distance(ToView(from), ToView(to)) < 1) { _rulerTo = _rulerFrom = null; }

        _toolLayer.InvalidateVisual();
        Cursor = ToolCursor(at);
        ToolsChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private void ToolLost()
    {
        if (_toolDrag == ToolDrag.None) { return; }
        _toolDrag = ToolDrag.None;
        (_rulerFrom, _rulerTo, _cropFrame) = (_wasFrom, _wasTo, _wasFrame);
        _toolLayer.InvalidateVisual();
        ToolsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The cursor the armed tool shows at a point, <c>null</c> while off the picture.</summary>
    private Cursor? ToolCursor(Point at)
    {
        if (Tool == PictureTool.None || _pictureWidth <= 0) { return null; }
        var cross = ZoneCursors.Standard(StandardCursorType.Cross);
        var move = ZoneCursors.Standard(StandardCursorType.SizeAll);
        if (Tool == PictureTool.Ruler)
        {
            // During a drag, the drag's cursor holds even where hovering would show another.
            return _toolDrag == ToolDrag.RulerEnd ? cross
                 : EndAt(at) >= 0                  ? ZoneCursors.OpenHand
                 : OnPicture(FromView(at))         ? cross : null;
        }
        return _toolDrag switch
        {
            ToolDrag.CropMove => move,
            ToolDrag.CropResize => FrameHandles.CursorFor(_edges),
            ToolDrag.CropPress or ToolDrag.CropDraw => cross,
            _ when FrameOnView is { } frame && (FrameHandles.Under(frame, at) is var (over, edges)
                                             && (over || edges != FrameEdges.None))
                    => over ? move : FrameHandles.CursorFor(edges),
            _ => OnPicture(FromView(at)) ? cross : null
        };
    }

    /// <summary>Drawn over the picture and its marks.</summary>
    private void RenderTools(DrawingContext dc)
    {
        if (_pictureWidth <= 0 || Source is null) { return; }

        if (Ruler is (var from, var to))
        {
            var f = ToView(from);
            var t = ToView(to);
            dc.DrawLine(RulerPen, f, t);
            SkewArcs.DrawSphere(dc, f);
            SkewArcs.DrawSphere(dc, t);
        }
        else if (_toolDrag == ToolDrag.RulerEnd && _rulerFrom is { } alone)
        {
            // A lone end shows while a ruler is pressed but not yet moved, since Ruler is null
            // then.
            SkewArcs.DrawSphere(dc, ToView(alone));
        }

        if (FrameOnView is { } frame)
        {
            FrameHandles.Draw(dc, frame);
            FrameHandles.DrawHandles(dc, FrameHandles.Snapped(frame));
        }
    }

    private static readonly IPen RulerPen = new ImmutablePen(
        new ImmutableSolidColorBrush(Color.FromRgb(0, 0, 209)),
        1.5, null, PenLineCap.Flat, PenLineJoin.Miter, 10);

    private sealed class ToolLayer : Control
    {
        private readonly Action<DrawingContext> _draw;

        public ToolLayer(Action<DrawingContext> draw)
        {
            _draw = draw;
            // The layer takes no pointer input; the view's own handlers do all the hit testing.
            IsHitTestVisible = false;
        }

        public override void Render(DrawingContext context)
        {
            _draw(context);
        }
    }

    private enum ToolDrag
    {
        None = 0,
        RulerEnd = 1,
        /// <summary>
        /// CropPress turns into CropDraw once the pointer has moved 3 view pixels.
        /// </summary>
        CropPress = 2,
        CropDraw = 3,
        CropMove = 4,
        CropResize = 5,
    }
}
