using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.VisualTree;
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Views;

/// <summary>
/// The zoomable viewing area. It fits the picture into the pane, and otherwise
/// keeps it at a share of the fit.
/// <list type="bullet">
///   <item>Wheel zooms about the cursor. At the farthest zoom-out, a notch down
///   moves the picture towards its ideal place instead.</item>
///   <item>Ctrl + wheel pans up and down, and Shift + wheel pans across. Each
///   notch moves a tenth of the pane.</item>
///   <item>A middle drag pans. So does a left drag while Space is held.</item>
/// </list>
/// </summary>
public sealed partial class PictureView : Border
{
    /// <summary>
    /// This is the smallest zoom share of the fit: the picture never shrinks below 80% of its
    /// fitted size. A further zoom-out moves it towards its ideal place instead.
    /// </summary>
    private const double FarthestOut = 0.8;

    /// <summary>Margin kept around the picture, in px.</summary>
    private const double Pad = 5;

    private readonly Grid _pane;
    private readonly Surface _surface;
    private readonly ScrollBar _across;
    private readonly ScrollBar _down;

    /// <summary>Between <see cref="_surface"/> and the bars, to keep every mark.</summary>
    private readonly Canvas _marks;
    /// <summary>
    /// Put over every move on <see cref="_marks"/>, so a display of a turned
    /// picture is carried there too.
    /// </summary>
    private readonly MatrixTransform _marksPlace = new();
    private Bitmap? _source;
    private PictureEdit? _edit;
    private double _pictureWidth;
    private double _pictureHeight;
    /// <summary>Quarter-turns, clockwise.</summary>
    private int _quarters;
    private Bitmap? _over;
    private double _pictureOpacity = 1;
    private double _overOpacity = 1;
    /// <summary>What is shown now: the fit scale times the zoom share.</summary>
    private double _zoom = 1;
    /// <summary>Zoom as a share of the fit; <see cref="_fitToWindow"/> keeps 1.</summary>
    private double _relative = 1;
    private bool _fitToWindow = true;

    /// <summary>
    /// Picture coordinates under the focal point, and where that point is on the
    /// view; every placement is put through these, so a zoom keeps its point and
    /// a resize the middle of the view on the same picture part.
    /// </summary>
    private Point _focalPicture;
    private Point _focalWidget;
    /// <summary>
    /// This is the view position of the picture's origin. A focal picture point of (100, 50) and a
    /// focal widget point of (400, 300) at zoom 2 give (200, 200).
    /// </summary>
    private Point ViewAt => new(_focalWidget.X - _focalPicture.X * _zoom,
                                _focalWidget.Y - _focalPicture.Y * _zoom);

    /// <summary>Set while the view writes its scroll bars, so that they do not loop.</summary>
    private bool _placing;

    /// <summary>
    /// Pane size behind the last placement, so a layout pass that changes
    /// nothing does not recentre.
    /// </summary>
    private Size _lastPane;
    /// <summary>Set while a centring was asked for before the pane had room for a fit.</summary>
    private bool _centrePending;

    private Point _panFrom;
    private bool _panning;
    private bool _spaceHeld;
    private Point? _pointer;
    private const double EndReach = 10;
    /// <summary>Drawn over the picture and its marks.</summary>
    private readonly ToolLayer _toolLayer;
    private Point? _rulerFrom;
    private Point? _rulerTo;
    private Rect? _cropFrame;
    private ToolDrag _toolDrag = ToolDrag.None;
    /// <summary><c>0</c> for <see cref="_rulerFrom"/>, <c>1</c> for <see cref="_rulerTo"/>.</summary>
    private int _endHeld;
    private FrameEdges _edges;
    /// <summary>Where the press was, on the picture and on the view.</summary>
    private Point _pressShown;
    private Point _pressView;
    /// <summary>Before the drag, for an abandoned gesture.</summary>
    private Point? _wasFrom;
    private Point? _wasTo;
    private Rect? _wasFrame;
    /// <summary>Which tool is armed.</summary>
    private PictureTool _tool;

    public PictureView()
    {
        _surface = new Surface(this);
        RenderOptions.SetBitmapInterpolationMode(_surface, BitmapInterpolationMode.HighQuality);

        // The top-left origin makes _marksPlace apply from the canvas origin, just like the
        // picture's own transform.
        _marks = new Canvas { IsHitTestVisible = false,
                              HorizontalAlignment = HorizontalAlignment.Left,
                              VerticalAlignment = VerticalAlignment.Top,
                              RenderTransformOrigin = RelativePoint.TopLeft,
                              RenderTransform = _marksPlace };
        _toolLayer = new ToolLayer(RenderTools);
        _across = new ScrollBar { Orientation = Orientation.Horizontal,
                                  VerticalAlignment = VerticalAlignment.Bottom,
                                  IsVisible = false };
        _down = new ScrollBar { Orientation = Orientation.Vertical,
                                HorizontalAlignment = HorizontalAlignment.Right,
                                IsVisible = false };
        // The bars report changes in widget pixels. Scrolled ignores the changes the view makes
        // itself.
        _across.ValueChanged += (_, e) => Scrolled(e.NewValue - e.OldValue, 0);
        _down.ValueChanged += (_, e) => Scrolled(0, e.NewValue - e.OldValue);

        // Children are listed in drawing order: picture, marks, tools, then the bars on top.
        _pane = new Grid { ClipToBounds = true };
        _pane.Children.Add(_surface);
        _pane.Children.Add(_marks);
        _pane.Children.Add(_toolLayer);
        _pane.Children.Add(_across);
        _pane.Children.Add(_down);
        _pane.SizeChanged += (_, _) => OnResized();

        Child = _pane;
        Focusable = true;

        // Tunnel routing lets the view see pointer and key events before any child does.
        AddHandler(PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, OnDown, RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, OnMove, RoutingStrategies.Tunnel);
        AddHandler(PointerReleasedEvent, OnUp, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnKey, RoutingStrategies.Tunnel);
        // Focus on entry lets Space reach OnKey without a click.
        PointerEntered += (_, _) => Focus();
        PointerExited += (_, _) => _pointer = null;
        // Losing capture ends a pan and puts a tool drag back to where it began.
        PointerCaptureLost += (_, _) =>
        {
            StopPanning();
            ToolLost();
        };
    }

    /// <summary>Raised whenever the zoom or the placement changes.</summary>
    public event EventHandler? ViewChanged;

    public Bitmap? Source => _source;

    /// <summary>
    /// This is the percentage of actual size; a zoom of 0.456 reads "46%".
    /// </summary>
    public string ZoomText => _fitToWindow ? "fit" : $"{_zoom * 100:0}%";

    public double Zoom => _zoom;

    public double PictureOpacity
    {
        get => _pictureOpacity;
        set { _pictureOpacity = value; _surface.InvalidateVisual(); }
    }

    /// <summary>A second picture, presented over the first with <see cref="OverOpacity"/>.</summary>
    public Bitmap? Over
    {
        get => _over;
        set { _over = value; _surface.InvalidateVisual(); }
    }

    public double OverOpacity
    {
        get => _overOpacity;
        set { _overOpacity = value; _surface.InvalidateVisual(); }
    }

    /// <summary>The layer over the picture, in the picture's own coordinates.</summary>
    public Canvas Marks => _marks;

    /// <summary>The point of the stored picture under the pointer.</summary>
    public Point PictureAt(PointerEventArgs e) => Stored(FromView(e.GetPosition(_pane)));

    /// <summary>
    /// What <paramref name="shown"/> becomes in the stored picture under the
    /// current <see cref="_quarters"/>.
    /// </summary>
    private Point Stored(Point shown)
    {
        if (_source is null) { return shown; }
        // This inverts the turn, so a shown point maps back to the stored bitmap's pixel
        // coordinates.
        var (sx, sy) = new TurnStep(_quarters).Forward(_source.PixelSize.Width, _source.PixelSize.Height).Inverted()
                                              .Apply(shown.X, shown.Y);
        return new Point(sx, sy);
    }

    /// <summary>The edit the view presents, or null while it shows the picture itself.</summary>
    public PictureEdit? Edited => _edit;

    /// <summary>Size of the picture as shown, before zooming.</summary>
    public Size ShownSize => new(_pictureWidth, _pictureHeight);

    /// <summary>Where a picture point of the plane currently shown is, on the view.</summary>
    public Point ToView(Point shown) => new(ViewAt.X + shown.X * _zoom, ViewAt.Y + shown.Y * _zoom);

    /// <summary>The opposite of <see cref="ToView"/>.</summary>
    public Point FromView(Point at) => _zoom > 0
                                     ? new Point((at.X - ViewAt.X) / _zoom, (at.Y - ViewAt.Y) / _zoom)
                                     : at;

    /// <summary>
    /// How the shown picture is put where it is: its turn, unless an edit is
    /// shown, then the zoom and the placement.
    /// </summary>
    private Matrix Shown =>
        (_edit is not null || Source is not { } shown
         ? Matrix.Identity
         : Of(new TurnStep(_quarters).Forward(shown.PixelSize.Width, shown.PixelSize.Height)))
        * Matrix.CreateScale(_zoom, _zoom)
        * Matrix.CreateTranslation(ViewAt.X, ViewAt.Y);

    /// <summary>Converts a plane transform to an Avalonia matrix.</summary>
    internal static Matrix Of(PlaneTransform t) =>
        new(t.M11, t.M12, t.M21, t.M22, t.OffsetX, t.OffsetY);

    public void TakeKeyboard() => Focus();

    /// <summary>
    /// Shows a picture, fit into the pane, turned by <paramref name="quarters"/>
    /// quarter-turns clockwise.
    /// </summary>
    public void Show(Bitmap picture, int quarters = 0)
    {
        // Dropping an edit first also clears the ruler and the crop frame.
        Unedited();
        _source = picture;
        // This normalises into 0–3: -1 becomes 3, and 5 becomes 1.
        _quarters = ((quarters % 4) + 4) % 4;
        (_pictureWidth, _pictureHeight) = Turned(picture, _quarters);
        _fitToWindow = true;
        _relative = 1;
        ApplyZoom(centre: true);
    }

    /// <summary>
    /// Turns the shown picture to <paramref name="quarters"/> quarter-turns
    /// clockwise, keeping the focal point on the same picture part.
    /// </summary>
    public void Turn(int quarters)
    {
        var edited = _edit is not null;
        Unedited();
        quarters = ((quarters % 4) + 4) % 4;
        if (Source is not { } picture || (quarters == _quarters && !edited))
        {
            _quarters = quarters;
            Redraw();
            return;
        }
        // Steps run clockwise from the old turn, so going from 3 to 0 is one step. Each step maps
        // (x, y) to (H − y, x), with H the height before that step. On 200×100, (50, 10) becomes
        // (90, 50) on 100×200.
        for (int q = (quarters - _quarters + 4) % 4; q > 0; q--)   // 90° per step
        {
            _focalPicture = new Point(_pictureHeight - _focalPicture.Y, _focalPicture.X);
            (_pictureWidth, _pictureHeight) = (_pictureHeight, _pictureWidth);
        }
        _quarters = quarters;
        (_pictureWidth, _pictureHeight) = Turned(picture, quarters);
        if (!_fitToWindow)
        {
            var fit = FitScale();
            // The fit scale changes with the turned size, so the share is worked back from the
            // absolute zoom to keep that zoom. A fit of 0.5 and a zoom of 1 give a share of 2.
            if (fit > 0) { _relative = Math.Max(FarthestOut, _zoom / fit); }
        }
        ApplyZoom(centre: _fitToWindow);
    }

    /// <summary>Shows a picture with an edit already on.</summary>
    public void Show(Bitmap picture, PictureEdit edit)
    {
        _source = picture;
        _fitToWindow = true;
        _relative = 1;
        ShowEdit(edit);
        ApplyZoom(centre: true);
    }

    /// <summary>Changes the shown edit, keeping the zoom it was at.</summary>
    public void Edit(PictureEdit edit)
    {
        if (Source is null) { return; }
        // The zoom is kept before ShowEdit changes the size, and with it the fit scale. The share
        // is then worked back from the kept zoom.
        var keptZoom = _zoom;
        ShowEdit(edit);
        if (!_fitToWindow)
        {
            var fit = FitScale();
            if (fit > 0) { _relative = Math.Max(FarthestOut, keptZoom / fit); }
        }
        ApplyZoom(centre: true);
    }

    private void ShowEdit(PictureEdit edit)
    {
        if (Source is not { } picture) { Unedited(); return; }
        edit = edit.Width > 0 ? edit : edit.Sized(picture.PixelSize.Width, picture.PixelSize.Height);
        _edit = edit;
        // Shown applies no turn while an edit is on, and Stored must not apply one either.
        _quarters = 0;
        _marks.IsVisible = false;   // every mark is the picture's own plane, not this one
        (_pictureWidth, _pictureHeight) = edit.Size;
        ClearTools();
    }

    /// <summary>Drops the edit, so the picture itself is shown again.</summary>
    private void Unedited()
    {
        if (_edit is null) { return; }
        _edit = null;
        _marks.IsVisible = true;   // marks are in the picture's own plane again
        ClearTools();
    }

    private static (double W, double H) Turned(Bitmap? picture, int quarters)
    {
        // Odd quarters swap the sides: 4000×3000 at one quarter becomes 3000×4000.
        var (w, h) = picture is null ? (0, 0)
                   : quarters % 2 == 1 ? (picture.PixelSize.Height, picture.PixelSize.Width)
                                       : (picture.PixelSize.Width, picture.PixelSize.Height);
        return (w, h);
    }

    // ---- zoom standards ----------------------------------------------------

    /// <summary>Back to fit.</summary>
    public void ZoomToFit()
    {
        _fitToWindow = true;
        _relative = 1;
        ApplyZoom(centre: true);
    }

    /// <summary>One picture pixel per view pixel.</summary>
    public void ZoomToActual()
    {
        var fit = FitScale();
        // Zoom is fit times share, so a share of 1/fit gives a zoom of 1. A fit of 0.25 asks for a
        // share of 4.
        if (fit > 0) { ZoomTo(1 / fit, focus: null); }
    }

    /// <summary>
    /// Each step multiplies by 2^(1/6), about 1.12, so six steps double the zoom.
    /// </summary>
    public void ZoomIn() => ZoomBy(Math.Pow(2, +1.0 / 6), focus: _pointer);   // a sixth of an octave

    public void ZoomOut() => ZoomBy(Math.Pow(2, -1.0 / 6), focus: _pointer);

    // ---- wheel, keyboard and drag ------------------------------------------

    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        if (Source is null) { return; }
        // Whichever axis the wheel moved along.
        var ticks = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
        e.Handled = true;
        // Delta counts notches; multiplying by 120 gives the usual wheel units, where one notch is
        // 120.
        Wheel((int)Math.Round(ticks * 120), e.KeyModifiers, e.GetPosition(_pane));
    }

    public void Wheel(int delta, KeyModifiers keys, Point at)
    {
        if (Source is null) { return; }
        // A modified wheel pans and never zooms.
        if (PanByWheel(delta, keys)) { return; }
        // At the farthest zoom-out, a notch down moves towards the ideal place instead.
        if (_relative <= FarthestOut && delta < 0) { MoveTowardsIdeal(-delta / 120.0 * 30); return; }
        // The factor is 2^(delta/480): one notch of 120 gives about 1.19, and four notches double
        // the zoom.
        ZoomTo(_relative * Math.Pow(2, (delta / 8.0) / 60.0), at);
    }

    private void ZoomBy(double factor, Point? focus)
    {
        // The keyboard moves 20 view pixels per step at the limit.
        if (_relative <= FarthestOut && factor < 1) { MoveTowardsIdeal(20); return; }
        ZoomTo(_relative * factor, focus);
    }

    private void ZoomTo(double relative, Point? focus)
    {
        if (Source is null || _pictureWidth <= 0) { return; }
        var fit = FitScale();
        if (fit <= 0) { return; }
        var (w, h) = Viewport();
        var at = focus ?? new Point(w / 2, h / 2);
        // The focal point is worked out with the old zoom, before _zoom changes, so the point
        // under focus stays on the same picture part.
        _focalPicture = new Point((at.X - ViewAt.X) / _zoom, (at.Y - ViewAt.Y) / _zoom);
        _focalWidget = at;
        _relative = Math.Max(FarthestOut, relative);
        _fitToWindow = false;
        _zoom = fit * _relative;
        Place();
    }

    /// <summary>The pane's current size.</summary>
    private (double, double) Viewport() => (_pane.Bounds.Width, _pane.Bounds.Height);

    /// <summary>0 while the pane is too small to fit the picture into.</summary>
    private double FitScale()
    {
        var (w, h) = Viewport();
        // This leaves EndReach pixels in all, which is Pad on each side. A pane of 810×610 with a
        // 1600×1200 picture gives min(800/1600, 600/1200) = 0.5. A pane of 11 pixels or less
        // either way gives 0.
        return w > EndReach + 1 && h > EndReach + 1 && _pictureWidth > 0 && _pictureHeight > 0
             ? Math.Min((w - EndReach) / _pictureWidth, (h - EndReach) / _pictureHeight)
             : 0;
    }

    /// <summary>
    /// How far a placement should move to be ideal: centred where the picture
    /// fits, and otherwise closing a gap at one edge.
    /// </summary>
    private Vector IdealShift(Point viewAt)
    {
        var (w, h) = Viewport();
        return new Vector(IdealShift(viewAt.X, viewAt.X + _pictureWidth * _zoom, w),
                          IdealShift(viewAt.Y, viewAt.Y + _pictureHeight * _zoom, h));
    }

    private static double IdealShift(double from, double to, double room)
    {
        // over is the gap before the leading edge beyond Pad, and under is the gap after the
        // trailing edge.
        double over = from - Pad, under = room - Pad - to;
        // The picture fits, so it is centred. Room 100 with a picture of 80 at 0 gives over −5,
        // under 15 and a shift of 10, leaving 10 on either side.
        if (over + under >= 0) { return 0.5 * (over + under) - over; }
        // The picture is too big and has a gap at the trailing end. The gap closes only as far as
        // the leading edge allows.
        if (over < 0 && under > 0) { return Math.Min(Math.Abs(over), Math.Abs(under)); }
        if (under < 0 && over > 0) { return -Math.Min(Math.Abs(over), Math.Abs(under)); }
        // Both edges lie past the pane, so the placement is already ideal.
        return 0;
    }

    private void MoveTowardsIdeal(double pixels)
    {
        if (pixels <= 0) { return; }
        var shift = IdealShift(ViewAt);
        // The move goes at most pixels along the way and never past the ideal place.
        _focalWidget += shift.Length <= pixels ? shift : shift * (pixels / shift.Length);
        Place();
    }

    /// <summary>
    /// Ctrl+wheel pans up and down, and Shift+wheel pans across. Each notch
    /// moves a tenth of the pane.
    /// </summary>
    private bool PanByWheel(int delta, KeyModifiers keys)
    {
        const double crossing = 10;
        double turns = delta / 120.0;
        var (w, h) = Viewport();
        // Only plain Ctrl or plain Shift pans; both together fall through to zoom.
        var drag = keys switch
        {
            KeyModifiers.Control => new Vector(0, turns * h / crossing),
            KeyModifiers.Shift => new Vector(turns * w / crossing, 0),
            _ => (Vector?)null
        };
        if (drag is not { } moved) { return false; }
        PanBy(moved, free: false);
        return true;
    }

    /// <summary>A free pan moves as far as asked; otherwise it is limited by the ideal placement.</summary>
    public void PanBy(Vector drag, bool free)
    {
        if (Source is null) { return; }
        if (free)
        {
            _focalWidget += drag;
        }
        else
        {
            // wanted is the drag plus whatever would bring the result back to ideal. Each
            // component moves only towards it and no further. A fitted, centred picture dragged 20
            // to the right gets a wanted of 0 and stays where it is.
            var wanted = drag + IdealShift(ViewAt + drag);
            double Limit(double towards, double proposed)
                => towards * proposed < 0 ? 0 : Math.Abs(proposed) > Math.Abs(towards) ? towards : proposed;
            _focalWidget += new Vector(Limit(wanted.X, drag.X), Limit(wanted.Y, drag.Y));
        }
        Place();
    }

    // ---- placements ---------------------------------------------------------

    private void Place()
    {
        if (Source is null || _pictureWidth <= 0) { return; }
        var (w, h) = Viewport();
        var width = _pictureWidth * _zoom;
        var height = _pictureHeight * _zoom;
        var at = ViewAt;
        // The flag is set while the bars are written, so their ValueChanged does not move the
        // focal point again.
        _placing = true;
        try
        {
            SetBar(_across, Axis(at.X, width, w), width, w);
            SetBar(_down, Axis(at.Y, height, h), height, h);
        }
        finally { _placing = false; }
        // The pane size is recorded for OnResized, to tell a real resize from a layout pass.
        _lastPane = new Size(w, h);
        Redraw();
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Redraw()
    {
        if (Source is { } shown)
        {
            // Marks are sized in stored pixels, and Shown carries them into the view along with
            // the picture.
            _marks.Width = shown.PixelSize.Width;
            _marks.Height = shown.PixelSize.Height;
            _marksPlace.Matrix = Shown;
        }
        _surface.InvalidateVisual();
        _toolLayer.InvalidateVisual();
    }

    /// <summary>A scroll bar moved by the user, in widget coordinates.</summary>
    private void Scrolled(double across, double down)
    {
        if (_placing || (across == 0 && down == 0)) { return; }   // not the view's own placements
        // A larger bar value shows content further on, so the picture moves the other way.
        _focalWidget = new Point(_focalWidget.X - across, _focalWidget.Y - down);
        Redraw();
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    internal static (double Start, double Short, double Long) Axis(double start, double size, double room)
    {
        // start is the leading edge on the view, and size is the zoomed length. lead is the scroll
        // content added in front where the picture runs before Pad. With start -200, size 1000 and
        // room 500, lead is 205 and past is 1010, giving Start 5, Short 5 and Long 205.
        var tail = start + size + Pad;
        var lead = Math.Max(0, -(start - Pad));                  // room added in front of it
        var past = Math.Max(room + lead, tail + lead);           // at least the old scroll end
        return (start + lead, past - (start + lead + size), lead);
    }

    /// <summary>A bar shows only while its values say it can scroll.</summary>
    internal static void SetBar(ScrollBar bar, (double Start, double Short, double Long) axis, double size, double room)
    {
        // The 1 px slack keeps rounding from showing a bar. Continuing the example, 1010 against
        // 500 scrolls, with Maximum 510 and Value 205.
        var scrollable = axis.Start + size + axis.Short > room + 1;
        bar.IsVisible = scrollable;
        bar.Minimum = 0;
        bar.Maximum = Math.Max(0, axis.Start + size + axis.Short - room);
        bar.ViewportSize = room;
        bar.Value = axis.Long;
    }

    private void OnResized()
    {
        var (w, h) = Viewport();
        // A change of under half a pixel either way is not a resize.
        if (Math.Abs(w - _lastPane.Width) < 0.5 && Math.Abs(h - _lastPane.Height) < 0.5) { return; }
        // This reads the old pane's middle with the old zoom, before ApplyZoom changes either.
        _focalPicture = FromView(new Point(_lastPane.Width / 2, _lastPane.Height / 2));
        _focalWidget = new Point(w / 2, h / 2);   // a resize keeps the middle of the view on its picture part
        // This passes on a centring left pending while the pane was too small.
        ApplyZoom(_centrePending);
    }

    private void ApplyZoom(bool centre)
    {
        if (Source is null || _pictureWidth <= 0)
        {
            _across.IsVisible = _down.IsVisible = false;
            Redraw();
            ViewChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        var fit = FitScale();
        if (fit <= 0)
        {
            // The pane has no room yet, so any centring asked for is kept until it does.
            _centrePending |= centre;
            Redraw();
            return;
        }
        centre |= _centrePending;
        _centrePending = false;
        // Fit always means a share of 1.
        if (_fitToWindow) { _relative = 1; }
        _zoom = fit * _relative;
        if (centre)
        {
            // Into the middle of the pane, like opening at fit.
            var (w, h) = Viewport();
            _focalPicture = new Point(_pictureWidth / 2, _pictureHeight / 2);
            _focalWidget = new Point(w / 2, h / 2);
        }
        Place();
    }

    private void OnDown(object? sender, PointerPressedEventArgs e)
    {
        // Focus comes first so that Space keys reach the view.
        Focus();
        var point = e.GetCurrentPoint(_pane);
        var update = point.Properties.PointerUpdateKind;
        // A pan is decided before any tool, so middle drags and Space drags pan even with a tool
        // armed.
        var panning = update == PointerUpdateKind.MiddleButtonPressed
                      || (update == PointerUpdateKind.LeftButtonPressed && _spaceHeld);

        // Presses on a bar go on to the bar.
        if (Source is null || IsOnScrollBar(e.Source as Visual)) { return; }
        if (!panning)
        {
            if (update == PointerUpdateKind.LeftButtonPressed && ToolPress(point.Position))
            {
                e.Pointer.Capture(this);
                e.Handled = true;
            }
            return;
        }

        e.Pointer.Capture(this);
        StartPanning(point.Position);
        e.Handled = true;
    }

    /// <summary>Begins a pan at a point on the pane.</summary>
    public void StartPanning(Point at)
    {
        _panning = true;
        _panFrom = at;
        Cursor = ZoneCursors.ClosedHand;
    }

    private void OnMove(object? sender, PointerEventArgs e)
    {
        var point = e.GetCurrentPoint(_pane);
        var at = point.Position;
        // The position is kept for ZoomIn and ZoomOut to zoom about, even when the move is not
        // handled.
        _pointer = at;

        // A tool drag takes precedence over panning and hover.
        if (ToolMove(at)) { e.Handled = true; return; }

        if (!_panning)
        {
            Cursor = _spaceHeld && Source is not null ? ZoneCursors.OpenHand
                   : ToolCursor(at);
            return;
        }

        // No button held means the release was missed, so the pan ends.
        if (!point.Properties.IsLeftButtonPressed && !point.Properties.IsMiddleButtonPressed)
        {
            StopPanning();
            return;
        }
        // Shift frees the pan from the ideal placement.
        DragTo(at, free: e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        e.Handled = true;
    }

    /// <summary>Continues a pan to a point; <see cref="StopPanning"/> ends it.</summary>
    public void DragTo(Point at, bool free)
    {
        if (!_panning) { return; }
        PanBy(at - _panFrom, free);
        _panFrom = at;
    }

    private void OnUp(object? sender, PointerReleasedEventArgs e)
    {
        var at = e.GetPosition(_pane);
        // Only a release of the left button can end a tool drag; other releases go on to the pan.
        if (e.InitialPressMouseButton == MouseButton.Left && ToolRelease(at))
        {
            e.Pointer.Capture(null);
            e.Handled = true;
            return;
        }
        if (!_panning) { return; }
        StopPanning();
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>Ends a pan.</summary>
    public void StopPanning()
    {
        if (!_panning) { return; }
        _panning = false;
        // If Space is still held, the open hand stays for the next drag.
        Cursor = _spaceHeld ? ZoneCursors.OpenHand : null;
    }

    /// <summary>Space held lets the left button pan.</summary>
    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Only plain Space counts, down or up; Space with modifiers passes through.
        if (e.Key != Key.Space || e.KeyModifiers != KeyModifiers.None) { return; }
        // Auto-repeated key downs only set it again.
        _spaceHeld = e.RoutedEvent == KeyDownEvent;
        if (!_panning) { Cursor = _spaceHeld && Source is not null ? ZoneCursors.OpenHand : null; }
        e.Handled = true;
    }

    /// <summary>Whether the event came from one of the scroll bars.</summary>
    public bool OnScrollBar(PointerEventArgs e) => IsOnScrollBar(e.Source as Visual);

    private bool IsOnScrollBar(Visual? element)
    {
        // The walk stops at this view, so a bar outside it never counts.
        while (element is not null && element != this)
        {
            if (element is ScrollBar) { return true; }
            element = element.GetVisualParent();
        }
        return false;
    }

    // ---- drawing ------------------------------------------------------------

    /// <summary>The filler around the picture.</summary>
    private static readonly IBrush Room = new ImmutableSolidColorBrush(Color.FromRgb(63, 63, 70));

    private void RenderPicture(DrawingContext dc, Rect bounds)
    {
        // The fill happens on every frame, including when there is no picture.
        dc.FillRectangle(Room, bounds);
        if (Source is not { } picture || _pictureWidth <= 0) { return; }

        using (dc.PushOpacity(_pictureOpacity))
        {
            if (_edit is { } edit)
            {
                // Only zoom and placement apply: the edit is drawn in its own plane, with no turn.
                using var moved = dc.PushTransform(Matrix.CreateScale(_zoom, _zoom)
                                                 * Matrix.CreateTranslation(ViewAt.X, ViewAt.Y));
                EditedPicture.Draw(dc, picture, edit);
                // Returning here leaves the over picture undrawn while an edit is shown.
                return;
            }
            // The order is turn, then zoom, then place, because Avalonia applies the left factor
            // of a product first.
            using (dc.PushTransform(Shown))
            dc.DrawImage(picture, new Rect(0, 0, picture.PixelSize.Width, picture.PixelSize.Height));
        }

        if (_over is { } over)
        {
            // The over picture takes the same turn, zoom and placement as the picture, at its own
            // pixel size.
            using (dc.PushOpacity(_overOpacity))
            using (dc.PushTransform(Shown))
            dc.DrawImage(over, new Rect(0, 0, over.PixelSize.Width, over.PixelSize.Height));
        }
    }

    private sealed class Surface : Control
    {
        private PictureView _view;

        public Surface(PictureView view)
        {
            _view = view;
        }

        public override void Render(DrawingContext context)
        {
            _view.RenderPicture(context, new Rect(Bounds.Size));
        }
    }
}
