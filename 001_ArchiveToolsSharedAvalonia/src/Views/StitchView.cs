/*
 * Draws one of two things and turns pointer, wheel and key input into edits of a single taken
 * part. The first is a set of placed, cropped parts; the second is a finished stitched sheet.
 * ShowCanvas, ShowSheet and Clear switch between the two. Every edit goes through Place or Crop,
 * which replace the taken record in _layers and redraw. During a drag, _before keeps the layer as
 * it was at the press, so each pointer move is worked out afresh from that snapshot instead of
 * being added up. Drags raise PartMoved or CropBoxChanged on release, while keys, the wheel and
 * the reset menu raise them at once. Points travel between part pixels, canvas (through the part's
 * Similarity) and screen (through zoom and offset).
 */
using ArchiveTools.Shared.Processing.Stitching;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ArchiveTools.Shared.Views;

/// <summary>
/// The stitch window's canvas: every part laid where it is placed, like pieces of paper on a table, the taken one
/// on top and see-through with its crop box and the sphere that turns it; or the stitched sheet with its seams,
/// the places where lines do not meet, and the holes.
/// </summary>
public sealed class StitchView : Control
{
    /// <summary>One part on the canvas: its picture (at any size, drawn at its size), where it is placed, and its crop box in its own pixels.</summary>
    public sealed record Layer(int Index, IImage Picture, Size Size, Similarity Place, Rect Crop);

    private static readonly IBrush Room = new ImmutableSolidColorBrush(Color.FromRgb(63, 63, 70));
    private static readonly ImmutableSolidColorBrush Red = new ImmutableSolidColorBrush(Color.FromRgb(230, 30, 30));
    private static readonly IBrush HoleWash = new ImmutableSolidColorBrush(Color.FromArgb(70, 230, 30, 30));
    private static readonly IPen RedPen = new ImmutablePen(Red, 2);
    private static readonly IBrush SeamBrush = new ImmutableSolidColorBrush(Color.FromRgb(0, 200, 255));
    /// <summary>
    /// Screen pixels from the midpoint of the crop box's top edge out to the sphere, along the line
    /// from the box's centre through that midpoint.
    /// </summary>
    private const double SphereReach = 28;

    /// <summary>
    /// Pan is set at every press and stays unless a part, the sphere or a crop handle is hit, so
    /// pressing on empty room drags the view.
    /// </summary>
    private enum Drag { None, Move, Turn, Crop, CropMove, Pan }

    private List<Layer> _layers = [];
    /// <summary>
    /// -1 means no part is taken; this is an index into _layers, not a Layer.Index.
    /// </summary>
    private int _taken = -1;
    private IImage? _sheet;
    private Size _sheetSize;
    private IReadOnlyList<PointD> _seams = [];
    private IReadOnlyList<PointD> _breaks = [];
    private IReadOnlyList<(int X, int Y, int W, int H)> _holes = [];
    private bool _showingSheet;
    private double _zoom = 1;
    /// <summary>
    /// The scale the last pinch event reported, so the next event zooms only by its change since
    /// then.
    /// </summary>
    private double _pinched = 1;
    private Point _offset;
    private double _transparency = 0.5;
    private bool _difference;
    private bool _showSeams = true;

    private Drag _drag;
    private Point _from;
    /// <summary>
    /// The layer as it stood when the drag began; null when no part drag is running, which
    /// OnPointerReleased uses to tell part drags from pans.
    /// </summary>
    private Layer? _before;
    /// <summary>
    /// Which edges of the crop box the current Crop drag moves, as found under the pointer at the
    /// press.
    /// </summary>
    private FrameEdges _edges;

    public StitchView()
    {
        // Focusable lets OnKeyDown receive keys (each press calls Focus), and ClipToBounds stops
        // zoomed parts drawing outside the control.
        Focusable = true;
        ClipToBounds = true;
        // a pinch's scale counts from the start of the gesture, so each event zooms by its change since the last
        AddHandler(PinchEvent, (_, e) => { ZoomAround(new Point(Bounds.Width / 2, Bounds.Height / 2), e.Scale / _pinched); _pinched = e.Scale; });
        // Resets the counter so the next pinch starts from scale 1 again.
        AddHandler(PinchEndedEvent, (_, _) => _pinched = 1);
    }

    /// <summary>
    /// Every event carries Layer.Index, the caller's own number for the part, rather than its
    /// position in this view's list.
    /// </summary>
    public event EventHandler<int>? PartTaken;
    public event EventHandler<(int Part, Similarity Place)>? PartMoved;
    public event EventHandler<(int Part, Rect Box)>? CropBoxChanged;
    public event EventHandler? AngleChanged;

    /// <summary>How see-through the taken part is, 0 to 1.</summary>
    public double Transparency
    {
        get => _transparency;
        // Out-of-range values are clamped, so 1.5 becomes 1 and the taken part is drawn at opacity
        // 0 (unless Difference is on).
        set { _transparency = Math.Clamp(value, 0, 1); InvalidateVisual(); }
    }

    /// <summary>Whether the taken part is shown as its difference from what lies under it.</summary>
    public bool Difference
    {
        get => _difference;
        set { _difference = value; InvalidateVisual(); }
    }

    /// <summary>Whether the sheet shows where its parts meet.</summary>
    public bool ShowSeams
    {
        get => _showSeams;
        set { _showSeams = value; InvalidateVisual(); }
    }

    /// <summary>
    /// Null while the sheet is shown or the index is out of range; every edit uses this as its
    /// guard.
    /// </summary>
    private Layer? Taken => !_showingSheet && _taken >= 0 && _taken < _layers.Count ? _layers[_taken] : null;

    /// <summary>The taken part's turn in degrees, or null while no part is taken.</summary>
    public double? TakenAngle => Taken is { } layer ? layer.Place.Degrees : null;

    /// <summary>
    /// The list is copied, so edits here never change the caller's list. The index is clamped: with
    /// 3 layers, 5 becomes 2 and -7 becomes -1, and an empty list always gives -1. AngleChanged is
    /// raised because the taken part may now be a different one.
    /// </summary>
    public void ShowCanvas(IReadOnlyList<Layer> layers, int taken, bool fit)
    {
        _layers = [.. layers];
        _showingSheet = false;
        _taken = Math.Clamp(taken, -1, _layers.Count - 1);
        if (fit) Fit();
        InvalidateVisual();
        AngleChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The sheet view is always refitted, and the taken part's angle stops applying.
    /// </summary>
    public void ShowSheet(IImage? sheet, Size size, IReadOnlyList<PointD> seams, IReadOnlyList<PointD> breaks,
        IReadOnlyList<(int X, int Y, int W, int H)> holes)
    {
        (_sheet, _sheetSize, _seams, _breaks, _holes) = (sheet, size, seams, breaks, holes);
        _showingSheet = true;
        Fit();
        InvalidateVisual();
        AngleChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        // _seams, _breaks and _holes are kept, but they are drawn only while _showingSheet is
        // true.
        _layers = [];
        _taken = -1;
        _sheet = null;
        _showingSheet = false;
        InvalidateVisual();
        AngleChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Takes a part: it comes to the top, see-through.</summary>
    public void Take(int index)
    {
        // Indexes out of range are ignored. This method does not raise PartTaken; the pointer and
        // key handlers raise it themselves after calling it.
        if (index < 0 || index >= _layers.Count) return;
        _taken = index;
        InvalidateVisual();
        AngleChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Turns the taken part about its centre.</summary>
    public void Turn(double degrees)
    {
        // Relative to the current angle, while SetTakenAngle below sets an absolute one; both
        // raise PartMoved at once.
        if (Taken is { } layer) Place(TurnedAbout(layer, layer.Place.Degrees + degrees), true);
    }

    /// <summary>Turns the taken part about its centre to an angle.</summary>
    public void SetTakenAngle(double degrees)
    {
        if (Taken is { } layer) Place(TurnedAbout(layer, degrees), true);
    }

    // The part turned to an angle about the centre of its crop box, which stays where it is.
    private static Similarity TurnedAbout(Layer layer, double degrees)
    {
        // The new place keeps the old scale but takes the new angle. Its translation is chosen so
        // that the crop box's centre lands on the same canvas point as before: the centre goes
        // through the old place to give "there", then through the untranslated new turn, and the
        // difference becomes Tx and Ty.
        var centre = new PointD(layer.Crop.Center.X, layer.Crop.Center.Y);
        var there = layer.Place.Apply(centre);
        var turned = Similarity.Of(degrees, layer.Place.Scale);
        var moved = turned.Apply(centre);
        return turned with { Tx = there.X - moved.X, Ty = there.Y - moved.Y };
    }

    private void Place(Similarity place, bool said)
    {
        if (Taken is not { } layer) return;
        // Layer is a record, so the slot is replaced by a copy rather than changed in place.
        _layers[_taken] = layer with { Place = place };
        InvalidateVisual();
        AngleChanged?.Invoke(this, EventArgs.Empty);
        if (said) PartMoved?.Invoke(this, (layer.Index, place));
    }

    // ---- where things are ----

    private Matrix View => Matrix.CreateScale(_zoom, _zoom) * Matrix.CreateTranslation(_offset.X, _offset.Y);

    /// <summary>
    /// With Avalonia's row-vector order this maps (x, y) to (A·x − B·y + Tx, B·x + A·y + Ty),
    /// matching the Similarity's own fields.
    /// </summary>
    private static Matrix Of(Similarity s) => new(s.A, s.B, -s.B, s.A, s.Tx, s.Ty);

    /// <summary>
    /// Avalonia multiplies matrices left to right, so the part's placement is applied first and the
    /// view's zoom and offset after it.
    /// </summary>
    private Point ToScreen(Layer layer, Point local) => local.Transform(Of(layer.Place) * View);

    /// <summary>
    /// The inverse of View. For example, at zoom 2 and offset (100, 50), screen (300, 250) becomes
    /// canvas (100, 100).
    /// </summary>
    private PointD ToCanvas(Point screen) => new((screen.X - _offset.X) / _zoom, (screen.Y - _offset.Y) / _zoom);

    // A point on the screen in the part's own pixels.
    private PointD ToLocal(Layer layer, Point screen) => layer.Place.Inverse().Apply(ToCanvas(screen));

    /// <summary>
    /// Only zoom is applied, without the turn or the offset. Pairing this with the local point
    /// times zoom (see OnPointerPressed) measures handles in screen-sized pixels along the part's
    /// own axes.
    /// </summary>
    private Rect ScaledCrop(Layer layer) => new(layer.Crop.X * _zoom, layer.Crop.Y * _zoom, layer.Crop.Width * _zoom, layer.Crop.Height * _zoom);

    /// <summary>
    /// The test is done in the part's own pixels, so turned parts are hit along their turned edges.
    /// </summary>
    private bool Inside(Layer layer, Point screen)
    {
        var local = ToLocal(layer, screen);
        return layer.Crop.Contains(new Point(local.X, local.Y));
    }

    /// <summary>
    /// The sphere follows the part's turn: it sits along the on-screen direction from the box's
    /// centre to its top midpoint. The Max with 1e-9 keeps the division finite when the box has no
    /// height on screen.
    /// </summary>
    private Point Sphere(Layer layer)
    {
        var top = ToScreen(layer, new Point(layer.Crop.Center.X, layer.Crop.Top));
        var centre = ToScreen(layer, layer.Crop.Center);
        var up = top - centre;
        var length = Math.Max(1e-9, Math.Sqrt(up.X * up.X + up.Y * up.Y));
        return top + up * (SphereReach / length);
    }

    /// <summary>
    /// The view is fitted to the sheet's size, or to the box around every crop corner after
    /// placement. The zoom leaves an 8% margin and the result is centred. For example, an 800×600
    /// room and a 1000×500 whole at (0, 0) give zoom min(0.8, 1.2)·0.92 = 0.736 and offset (32,
    /// 116).
    /// </summary>
    private void Fit()
    {
        Rect whole;
        if (_showingSheet) whole = new Rect(_sheetSize);
        else if (_layers.Count == 0) return;
        else
        {
            var corners = _layers.SelectMany(l => new[] { l.Crop.TopLeft, l.Crop.TopRight, l.Crop.BottomLeft, l.Crop.BottomRight }
                .Select(c => c.Transform(Of(l.Place)))).ToList();
            whole = new Rect(new Point(corners.Min(c => c.X), corners.Min(c => c.Y)), new Point(corners.Max(c => c.X), corners.Max(c => c.Y)));
        }
        // Before the first layout Bounds is empty, so an 800×600 room is assumed.
        var room = Bounds.Size.Width > 0 ? Bounds.Size : new Size(800, 600);
        // A zero-size whole (an empty sheet, or crop boxes with no area) leaves the view as it
        // was.
        if (whole.Width <= 0 || whole.Height <= 0) return;
        _zoom = Math.Min(room.Width / whole.Width, room.Height / whole.Height) * 0.92;
        _offset = new Point((room.Width - whole.Width * _zoom) / 2 - whole.X * _zoom, (room.Height - whole.Height * _zoom) / 2 - whole.Y * _zoom);
        InvalidateVisual();
    }

    /// <summary>
    /// Zoom is clamped to 0.01–32. The offset is recomputed so that the canvas point under "at"
    /// stays under it after the change.
    /// </summary>
    private void ZoomTo(double zoom, Point at)
    {
        zoom = Math.Clamp(zoom, 0.01, 32);
        var fixedOn = ToCanvas(at);
        _zoom = zoom;
        _offset = new Point(at.X - fixedOn.X * zoom, at.Y - fixedOn.Y * zoom);
        InvalidateVisual();
    }

    private void ZoomAround(Point at, double factor) => ZoomTo(_zoom * factor, at);

    // ---- the mouse ----

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Checks run in this order: middle button or sheet mode pans; then, for the taken part,
        // right button, the sphere, crop handles and Shift inside the box. Only after that does a
        // left press hit-test the parts.
        Focus();
        var at = e.GetPosition(this);
        var point = e.GetCurrentPoint(this).Properties;
        _from = at;
        _drag = Drag.Pan;
        if (point.IsMiddleButtonPressed || _showingSheet) { e.Pointer.Capture(this); return; }

        if (Taken is { } taken)
        {
            if (point.IsRightButtonPressed)
            {
                // A right press inside the box offers the reset menu; either way it neither pans
                // nor drags.
                if (Inside(taken, at)) OfferReset(taken);
                _drag = Drag.None;
                return;
            }
            if (Point.Distance(at, Sphere(taken)) <= SkewArcs.HitRadius)
            {
                Begin(Drag.Turn, taken, e);
                return;
            }
            // At the view's zoom, so the handles are measured as on the screen.
            var local = ToLocal(taken, at);
            // The pointer is taken into the part's frame and scaled by zoom to match ScaledCrop,
            // so a turned part's handles are found along its own edges.
            var (_, edges) = FrameHandles.Under(ScaledCrop(taken), new Point(local.X * _zoom, local.Y * _zoom));
            if (edges != FrameEdges.None)
            {
                _edges = edges;
                Begin(Drag.Crop, taken, e);
                return;
            }
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && Inside(taken, at))
            {
                Begin(Drag.CropMove, taken, e);
                return;
            }
        }
        if (!point.IsLeftButtonPressed) return;

        // The taken part is on top; then the others, the last drawn first.
        var order = _layers.Select((l, n) => n).Where(n => n != _taken).Reverse().Prepend(_taken).Where(n => n >= 0);
        foreach (var n in order)
        {
            if (!Inside(_layers[n], at)) continue;
            if (n != _taken)
            {
                Take(n);
                PartTaken?.Invoke(this, _layers[n].Index);
            }
            // The layer is re-read after Take so the snapshot is the part as it now stands.
            Begin(Drag.Move, _layers[n], e);
            return;
        }
        // A left press on empty room captures the pointer and leaves Pan set.
        e.Pointer.Capture(this);
    }

    /// <summary>
    /// The pointer is captured so moves and the release still arrive when the pointer leaves the
    /// control.
    /// </summary>
    private void Begin(Drag drag, Layer layer, PointerPressedEventArgs e)
    {
        _drag = drag;
        _before = layer;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        var at = e.GetPosition(this);
        if (_drag == Drag.Pan)
        {
            // Panning is incremental: _from moves with each event. The other drags measure from
            // the press point, which stays fixed.
            _offset += at - _from;
            _from = at;
            InvalidateVisual();
            return;
        }
        if (_drag == Drag.None || _before is not { } before || Taken is not { } taken) return;
        switch (_drag)
        {
            case Drag.Move:
            {
                // The move is taken in canvas units, so the part keeps under the pointer at any
                // zoom: at zoom 2, 40 screen pixels move it 20.
                var moved = ToCanvas(at) - ToCanvas(_from);
                Place(before.Place with { Tx = before.Place.Tx + moved.X, Ty = before.Place.Ty + moved.Y }, false);
                break;
            }
            case Drag.Turn:
            {
                var centre = ToScreen(before, before.Crop.Center);
                // The pointer's angle about the box's centre, plus 90°, so a pointer straight
                // above the centre gives 0°, where the sphere sits on an unturned part. Shift
                // snaps to 15° steps: 37° becomes 30°.
                double degrees = Math.Atan2(at.Y - centre.Y, at.X - centre.X) * 180 / Math.PI + 90;
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) degrees = Math.Round(degrees / 15) * 15;
                Place(TurnedAbout(before, degrees), false);
                break;
            }
            case Drag.Crop:
            {
                var (x, y) = ToLocal(before, at);
                // FrameHandles.Least is divided by zoom so the smallest box stays the same size on
                // screen.
                double least = FrameHandles.Least / _zoom;
                var box = before.Crop;
                double left = box.Left, top = box.Top, right = box.Right, bottom = box.Bottom;
                // Each dragged edge stays within the picture and at least "least" from the
                // opposite edge, unless the picture itself is smaller. With right at 600 and least
                // 10, left is held to 0–590.
                if (_edges.HasFlag(FrameEdges.Left)) left = Math.Clamp(x, 0, Math.Max(0, right - least));
                if (_edges.HasFlag(FrameEdges.Right)) right = Math.Clamp(x, Math.Min(left + least, before.Size.Width), before.Size.Width);
                if (_edges.HasFlag(FrameEdges.Top)) top = Math.Clamp(y, 0, Math.Max(0, bottom - least));
                if (_edges.HasFlag(FrameEdges.Bottom)) bottom = Math.Clamp(y, Math.Min(top + least, before.Size.Height), before.Size.Height);
                // Edges that are not being dragged keep their values from the press.
                Crop(taken, new Rect(left, top, right - left, bottom - top), false);
                break;
            }
            case Drag.CropMove:
            {
                // The shift is measured in part pixels and clamped so the box stays inside the
                // picture. A box from 100 to 900 in a 1000-wide picture can move from −100 to
                // +100.
                var moved = ToLocal(before, at) - ToLocal(before, _from);
                var box = before.Crop;
                double dx = Math.Clamp(moved.X, -box.Left, before.Size.Width - box.Right);
                double dy = Math.Clamp(moved.Y, -box.Top, before.Size.Height - box.Bottom);
                Crop(taken, box.Translate(new Vector(dx, dy)), false);
                break;
            }
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        // _drag is cleared before anything else, so no later move event acts on the finished drag.
        var drag = _drag;
        _drag = Drag.None;
        e.Pointer.Capture(null);
        // Pans leave _before null, so they raise no event here.
        if (Taken is not { } taken || _before is null) return;
        _before = null;
        // Drags sent no events while moving, so the final place or crop is reported here, once.
        if (drag is Drag.Move or Drag.Turn) PartMoved?.Invoke(this, (taken.Index, taken.Place));
        if (drag is Drag.Crop or Drag.CropMove) CropBoxChanged?.Invoke(this, (taken.Index, taken.Crop));
    }

    private void Crop(Layer layer, Rect box, bool said)
    {
        // The new box is always written into the taken slot; "layer" only supplies the rest of the
        // record.
        _layers[_taken] = layer with { Crop = box };
        InvalidateVisual();
        if (said) CropBoxChanged?.Invoke(this, (layer.Index, box));
    }

    private void OfferReset(Layer layer)
    {
        var reset = new MenuItem { Header = "Reset Crop Box" };
        // The reset box is the whole picture, from (0, 0) to the part's Size.
        reset.Click += (_, _) => Crop(layer, new Rect(layer.Size), true);
        var menu = new ContextMenu { Items = { reset } };
        menu.Open(this);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        // With Alt held, each wheel event turns by 0.1°, whatever the delta's size. Otherwise zoom
        // goes by 1.1 to the power of the delta: 1.1× for one notch up and about 0.909× for one
        // notch down.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt) && Taken is not null)
            Turn(e.Delta.Y > 0 ? 0.1 : -0.1);
        else
            ZoomAround(e.GetPosition(this), Math.Pow(1.1, e.Delta.Y));
        e.Handled = true;
    }

    // ---- the keyboard ----

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var centre = new Point(Bounds.Width / 2, Bounds.Height / 2);
        double step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 : 1;
        bool control = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        // Set first and cleared in the default branch, so only the keys handled here are marked
        // handled.
        e.Handled = true;
        switch (e.Key)
        {
            case Key.D0 or Key.NumPad0 when control: Fit(); break;
            case Key.D1 or Key.NumPad1 when control: ZoomTo(1, centre); break;
            // 0.8 is the exact inverse of 1.25, so a + followed by a − returns to the same zoom.
            case Key.OemPlus or Key.Add: ZoomAround(centre, 1.25); break;
            case Key.OemMinus or Key.Subtract: ZoomAround(centre, 0.8); break;
            // Home and End jump to the ends of the list; PageUp and PageDown step through it and
            // wrap. With 3 layers and part 0 taken, PageUp gives (0 − 1 + 3) % 3 = 2.
            case Key.PageUp or Key.PageDown or Key.Home or Key.End when !_showingSheet && _layers.Count > 0:
            {
                int next = e.Key switch
                {
                    Key.Home => 0,
                    Key.End => _layers.Count - 1,
                    Key.PageUp => (_taken - 1 + _layers.Count) % _layers.Count,
                    _ => (_taken + 1) % _layers.Count,
                };
                Take(next);
                PartTaken?.Invoke(this, _layers[next].Index);
                break;
            }
            case Key.Left or Key.Right or Key.Up or Key.Down when Taken is { } taken:
            {
                // Arrows move the part 1 canvas unit, or 10 with Shift, and PartMoved is raised at
                // once.
                var (dx, dy) = e.Key switch { Key.Left => (-step, 0.0), Key.Right => (step, 0.0), Key.Up => (0.0, -step), _ => (0.0, step) };
                Place(taken.Place with { Tx = taken.Place.Tx + dx, Ty = taken.Place.Ty + dy }, true);
                break;
            }
            // Comma and period turn by −0.1° and +0.1°, the same step as Alt and the wheel.
            case Key.OemComma when Taken is not null: Turn(-0.1); break;
            case Key.OemPeriod when Taken is not null: Turn(0.1); break;
            default: e.Handled = false; break;
        }
        base.OnKeyDown(e);
    }

    // ---- drawing ----

    public override void Render(DrawingContext dc)
    {
        dc.FillRectangle(Room, new Rect(Bounds.Size));
        if (_showingSheet) { RenderSheet(dc); return; }

        // Parts are drawn in list order, so later ones cover earlier ones, and the taken part is
        // drawn last, on top.
        foreach (var layer in _layers.Where((_, n) => n != _taken))
            DrawPart(dc, layer, 1);
        if (Taken is not { } taken) return;
        // Difference blending draws the taken part at full opacity, so where it matches what lies
        // under it the result goes dark.
        if (_difference)
            using (dc.PushRenderOptions(new RenderOptions { BitmapBlendingMode = Avalonia.Media.Imaging.BitmapBlendingMode.Difference }))
                DrawPart(dc, taken, 1);
        else
            DrawPart(dc, taken, 1 - _transparency);

        // The crop box outline and the sphere go through the same transform as the part, so they
        // turn with it.
        var local = Of(taken.Place) * View;
        var corners = new[] { taken.Crop.TopLeft, taken.Crop.TopRight, taken.Crop.BottomRight, taken.Crop.BottomLeft }
            .Select(c => c.Transform(local)).ToList();
        dc.DrawGeometry(null, FrameHandles.Outline, new PolylineGeometry(corners, true));
        var top = ToScreen(taken, new Point(taken.Crop.Center.X, taken.Crop.Top));
        var sphere = Sphere(taken);
        dc.DrawLine(SkewArcs.SpherePen, top, sphere);
        SkewArcs.DrawSphere(dc, sphere);
    }

    // A part where it is placed: what its crop box keeps at the opacity given, what it cuts off faintly.
    private void DrawPart(DrawingContext dc, Layer layer, double opacity)
    {
        // The whole picture is drawn faintly at a quarter of the opacity, then the crop box's
        // region is drawn again at full opacity over it. The picture is always stretched to the
        // layer's Size, whatever its own pixel size.
        using (dc.PushTransform(Of(layer.Place) * View))
        {
            var whole = new Rect(layer.Size);
            using (dc.PushOpacity(opacity * 0.25))
                dc.DrawImage(layer.Picture, whole);
            using (dc.PushClip(layer.Crop))
            using (dc.PushOpacity(opacity))
                dc.DrawImage(layer.Picture, whole);
        }
    }

    /// <summary>
    /// Holes and seams are drawn inside the view transform, with widths divided by zoom so they
    /// keep about the same size on screen. Breaks are drawn after the transform is removed, so
    /// their circles keep a 10-pixel radius.
    /// </summary>
    private void RenderSheet(DrawingContext dc)
    {
        using (dc.PushTransform(View))
        {
            if (_sheet is { } sheet) dc.DrawImage(sheet, new Rect(_sheetSize));
            foreach (var (x, y, w, h) in _holes) dc.DrawRectangle(HoleWash, new Pen(Red, 1.5 / _zoom), new Rect(x, y, w, h));
            if (_showSeams)
            {
                double dot = Math.Max(1, 1.5 / _zoom);
                foreach (var seam in _seams) dc.FillRectangle(SeamBrush, new Rect(seam.X - dot / 2, seam.Y - dot / 2, dot, dot));
            }
        }
        foreach (var at in _breaks)
            dc.DrawEllipse(null, RedPen, new Point(at.X, at.Y).Transform(View), 10, 10);
    }
}
