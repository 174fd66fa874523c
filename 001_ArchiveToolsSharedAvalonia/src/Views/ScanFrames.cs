using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ArchiveTools.Shared.Scanning;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ArchiveTools.Shared.Views;

/// <summary>A scanned picture of the glass with every crop frame drawn on it.</summary>
public sealed class ScanFrames : Control
{
    /// <summary>Screen room between the panel and the frames.</summary>
    private const double Room = 10;

    /// <summary>The smallest frame a drag may make, on the screen.</summary>
    private const double Least = 10;

    /// <summary>The pointer has to move this far on the panel before a press draws a frame.</summary>
    private const double DragStart = 3;

    public static readonly StyledProperty<IBrush?> BlankProperty =
        AvaloniaProperty.Register<ScanFrames, IBrush?>(nameof(Blank), Brushes.LightGray);

    /// <summary>Shown underneath until the glass is scanned.</summary>
    public IBrush? Blank
    {
        get => GetValue(BlankProperty);
        set => SetValue(BlankProperty, value);
    }

    /// <summary>Raised with every frame once a drag has been moved in, drawn or resized.</summary>
    public event EventHandler<IReadOnlyList<ScanArea>>? FramesChanged;

    /// <summary>Raised for every frame size, while a grab is still being dragged along.</summary>
    public event EventHandler<(int Index, ScanArea Frame)>? FrameMoving;

    /// <summary>Raised when the frame the handles are drawn around changes.</summary>
    public event EventHandler? SelectedChanged;

    /// <summary>Every frame, in millimetres from the top-left corner of the glass.</summary>
    public IReadOnlyList<ScanArea> Frames => _frames;

    /// <summary>The frame the handles are drawn around, <c>-1</c> for none.</summary>
    public int SelectedIndex => _selected >= 0 && _selected < _frames.Count ? _selected : -1;

    /// <summary>A panel that is only there to look at does not move the frames.</summary>
    public bool Editable
    {
        get => _editable;
        set
        {
            _editable = value;
            if (!value)
            {
                Cancel();
            }
            InvalidateVisual();
        }
    }

    /// <summary>The picture shown in the panel.</summary>
    public IImage? Picture => _picture;

    private static readonly Typeface Face = new(FontFamily.Default);

    private List<ScanArea> _frames = [];
    private IImage? _picture;
    private Size _glass;
    private int _selected = -1;
    private bool _editable = true;

    private Drag _drag;
    private FrameEdges _edges;
    private Point _pressMm;
    private Point _pressScreen;
    private ScanArea? _pressFrame;
    private IPointer? _held;

    private enum Drag { None, Press, Draw, Resize, Move }

    static ScanFrames()
    {
        AffectsRender<ScanFrames>(BlankProperty);
    }

    public ScanFrames()
    {
        Focusable = true;
        ClipToBounds = true;
        SizeChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>Shows <paramref name="picture"/> of the glass with <paramref name="frames"/> on it.</summary>
    public void Show(Size glass, IImage? picture, IReadOnlyList<ScanArea> frames)
    {
        Cancel();
        _glass = glass;
        _picture = picture;
        _frames = frames.Select(Held).ToList();
        if (_selected >= _frames.Count)
        {
            _selected = -1;
        }
        InvalidateVisual();
        SelectedChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Swaps the picture for a larger or redone one, keeping the frames where they are.</summary>
    public void ShowPicture(IImage? picture)
    {
        _picture = picture;
        InvalidateVisual();
    }

    /// <summary>Puts <paramref name="frame"/> into place at <paramref name="index"/>, off the glass with it.</summary>
    public ScanArea SetFrame(int index, ScanArea frame)
    {
        var held = Held(frame);
        if (index >= _frames.Count)
        {
            _frames.Add(held);
        }
        else
        {
            _frames[index] = held;
        }
        InvalidateVisual();
        Changed();
        return held;
    }

    /// <summary>Takes every frame off the glass.</summary>
    public void RemoveAll()
    {
        Cancel();
        if (_frames.Count == 0)
        {
            return;
        }
        _frames.Clear();
        _selected = -1;
        InvalidateVisual();
        SelectedChanged?.Invoke(this, EventArgs.Empty);
        Changed();
    }

    // --- geometry ---------------------------------------------------

    private double ActualWidth => Bounds.Width;
    private double ActualHeight => Bounds.Height;

    private double Scale
    {
        get
        {
            if (_glass.Width <= 0 || _glass.Height <= 0)
            {
                return 0;
            }
            return Math.Max(0, Math.Min((ActualWidth - Room * 2) / _glass.Width,
                                        (ActualHeight - Room * 2) / _glass.Height));
        }
    }

    private Point Origin =>
        new((ActualWidth - _glass.Width * Scale) / 2,
            (ActualHeight - _glass.Height * Scale) / 2);

    /// <summary>Where <paramref name="x"/>, <paramref name="y"/> lies on this control.</summary>
    private Point ToScreen(double x, double y) => new(Origin.X + x * Scale, Origin.Y + y * Scale);

    /// <summary>Where the control's <paramref name="screen"/> position lies on the glass.</summary>
    private Point ToMm(Point screen) => new((screen.X - Origin.X) / Scale, (screen.Y - Origin.Y) / Scale);

    /// <summary>Where <paramref name="f"/> lies on this control.</summary>
    public Rect OnScreen(ScanArea f) => new(ToScreen(f.X, f.Y), ToScreen(f.X + f.Width, f.Y + f.Height));

    /// <summary>The smallest frame on the screen, in millimetres.</summary>
    private double LeastMm => Scale > 0 ? Least / Scale : 1;

    /// <summary>
    /// <paramref name="f"/> within the glass, moved rather than made smaller: the scanner is
    /// given a frame at the size that was drawn, so the only fix for one that sticks out is
    /// to slide it in.
    /// </summary>
    private ScanArea Held(ScanArea f)
    {
        if (_glass.Width <= 0 || _glass.Height <= 0)
        {
            return f;
        }
        var width = Math.Clamp(f.Width, Math.Min(LeastMm, _glass.Width), _glass.Width);
        var height = Math.Clamp(f.Height, Math.Min(LeastMm, _glass.Height), _glass.Height);
        return new ScanArea(
            Math.Clamp(f.X, 0, _glass.Width - width),
            Math.Clamp(f.Y, 0, _glass.Height - height),
            width,
            height);
    }

    private bool OnGlass(Point screen) =>
        Scale > 0 && new Rect(ToScreen(0, 0), ToScreen(_glass.Width, _glass.Height)).Contains(screen);

    /// <summary>The selected frame's handle under <paramref name="screen"/>.</summary>
    private (bool Inside, FrameEdges Edge) HandleUnder(Point screen) =>
        SelectedIndex < 0 ? (false, FrameEdges.None) : FrameHandles.Under(OnScreen(_frames[_selected]), screen);

    /// <summary>The frame under <paramref name="screen"/>, the one drawn last on top.</summary>
    private int FrameUnder(Point screen)
    {
        for (var index = _frames.Count - 1; index >= 0; index--)
        {
            if (OnScreen(_frames[index]).Contains(screen))
            {
                return index;
            }
        }
        return -1;
    }

    private static Cursor Pointer(StandardCursorType type) => ZoneCursors.Standard(type);

    private void ShowPointer(Point at)
    {
        Cursor? cursor = _drag switch
        {
            Drag.Move => Pointer(StandardCursorType.SizeAll),
            Drag.Resize => FrameHandles.CursorFor(_edges),
            Drag.Press or Drag.Draw => Pointer(StandardCursorType.Cross),
            _ => !_editable ? Pointer(StandardCursorType.Arrow)
                : HandleUnder(at) is (true, _) ? Pointer(StandardCursorType.SizeAll)
                : HandleUnder(at).Edge is not FrameEdges.None and var edge ? FrameHandles.CursorFor(edge)
                : OnGlass(at) ? Pointer(StandardCursorType.Cross)
                : Pointer(StandardCursorType.Arrow),
        };
        Cursor = cursor;
    }

    // --- drawing ----------------------------------------------------

    public override void Render(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (Scale <= 0)
        {
            return;
        }

        var glass = new Rect(ToScreen(0, 0), ToScreen(_glass.Width, _glass.Height));
        if (_picture is not null)
        {
            using (dc.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.HighQuality }))
            {
                dc.DrawImage(_picture, new Rect(_picture.Size), glass);
            }
        }
        else if (Blank is { } blank)
        {
            dc.DrawRectangle(blank, null, glass);
        }

        for (var index = 0; index < _frames.Count; index++)
        {
            var screen = OnScreen(_frames[index]);
            var badge = FrameHandles.Snapped(screen);
            FrameHandles.Draw(dc, screen);

            var number = new FormattedText((index + 1).ToString(CultureInfo.CurrentCulture),
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, 12, Brushes.White);
            dc.DrawRectangle(FrameHandles.Blue, null,
                new Rect(badge.Left - 0.5, badge.Top - 0.5, number.Width + 8, number.Height + 2));
            dc.DrawText(number, new Point(badge.Left + 3.5, badge.Top + 0.5));
        }

        if (SelectedIndex >= 0 && _editable)
        {
            FrameHandles.DrawHandles(dc, FrameHandles.Snapped(OnScreen(_frames[_selected])));
        }
    }

    // --- dragging ---------------------------------------------------

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }
        Focus();
        if (Press(point.Position))
        {
            _held = e.Pointer;
            e.Pointer.Capture(this);
            e.Handled = true;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        MoveTo(e.GetPosition(this));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var at = e.GetPosition(this);
        if (e.InitialPressMouseButton == MouseButton.Left)
        {
            if (Release(at))
            {
                e.Handled = true;
            }
        }
        else if (e.InitialPressMouseButton == MouseButton.Right && MenuAt(at) is { } menu)
        {
            ContextMenu = menu;
            menu.Closed += (_, _) => ContextMenu = null;
            menu.Open(this);
            e.Handled = true;
        }
    }

    /// <summary>Takes a frame under the pointer's <paramref name="at"/> first, so a press on
    /// one of the selected frame's handles resizes that frame and not another one beneath it.</summary>
    public bool Press(Point at)
    {
        if (Scale <= 0 || !_editable)
        {
            return false;
        }
        _pressScreen = at;
        _pressMm = ToMm(at);

        var (inside, edge) = HandleUnder(at);
        if (inside || edge != FrameEdges.None)
        {
            _pressFrame = _frames[_selected];
            _drag = inside ? Drag.Move : Drag.Resize;
            _edges = edge;
        }
        else if (OnGlass(at))
        {
            _pressFrame = null;
            _drag = Drag.Press;
        }
        else
        {
            Select(-1);
            return false;
        }
        ShowPointer(at);
        return true;
    }

    /// <summary>Moves the frame the press took hold of, to where <paramref name="at"/> is.</summary>
    public void MoveTo(Point at)
    {
        if (_drag == Drag.None)
        {
            ShowPointer(at);
            return;
        }
        var mm = ToMm(at);
        var least = LeastMm;

        switch (_drag)
        {
            case Drag.Press:
                if (Point.Distance(at, _pressScreen) < DragStart)
                {
                    return;
                }
                _frames.Add(Drawn(mm, least));
                _drag = Drag.Draw;
                Select(_frames.Count - 1);
                break;

            case Drag.Draw:
                _frames[_selected] = Drawn(mm, least);
                break;

            case Drag.Move when _pressFrame is { } pressed:
                _frames[_selected] = Held(pressed with { X = pressed.X + mm.X - _pressMm.X, Y = pressed.Y + mm.Y - _pressMm.Y });
                break;

            case Drag.Resize when _pressFrame is { } pressed:
                var left = pressed.X;
                var top = pressed.Y;
                var right = pressed.X + pressed.Width;
                var bottom = pressed.Y + pressed.Height;
                if (_edges.HasFlag(FrameEdges.Left))
                {
                    left = Math.Clamp(mm.X, 0, Math.Max(0, right - least));
                }
                if (_edges.HasFlag(FrameEdges.Right))
                {
                    right = Math.Clamp(mm.X, Math.Min(left + least, _glass.Width), _glass.Width);
                }
                if (_edges.HasFlag(FrameEdges.Top))
                {
                    top = Math.Clamp(mm.Y, 0, Math.Max(0, bottom - least));
                }
                if (_edges.HasFlag(FrameEdges.Bottom))
                {
                    bottom = Math.Clamp(mm.Y, Math.Min(top + least, _glass.Height), _glass.Height);
                }
                _frames[_selected] = new ScanArea(left, top, right - left, bottom - top);
                break;

            default:
                return;
        }

        InvalidateVisual();
        ShowPointer(at);
        FrameMoving?.Invoke(this, (_selected, _frames[_selected]));
    }

    /// <summary>From the press to where the pointer is now, kept on the glass.</summary>
    private ScanArea Drawn(Point mm, double least)
    {
        var left = Math.Clamp(Math.Min(_pressMm.X, mm.X), 0, _glass.Width);
        var top = Math.Clamp(Math.Min(_pressMm.Y, mm.Y), 0, _glass.Height);
        var right = Math.Clamp(Math.Max(_pressMm.X, mm.X), 0, _glass.Width);
        var bottom = Math.Clamp(Math.Max(_pressMm.Y, mm.Y), 0, _glass.Height);
        return Held(new ScanArea(left, top, Math.Max(right - left, least), Math.Max(bottom - top, least)));
    }

    /// <summary>Lets go of the frame, <see langword="false"/> when there was nothing to let go of.</summary>
    public bool Release(Point at)
    {
        if (_drag == Drag.None)
        {
            return false;
        }
        var was = _drag;
        _drag = Drag.None;
        LetGo();

        switch (was)
        {
            case Drag.Press:
                Select(FrameUnder(at));
                break;
            case Drag.Draw:
                Changed();
                break;
            default:
                if (!Equals(_frames[_selected], _pressFrame))
                {
                    Changed();
                }
                break;
        }
        ShowPointer(at);
        return true;
    }

    private void LetGo()
    {
        var pointer = _held;
        _held = null;
        pointer?.Capture(null);
    }

    private void Cancel()
    {
        if (_drag == Drag.None)
        {
            return;
        }
        var was = _drag;
        _drag = Drag.None;
        if (was == Drag.Draw && SelectedIndex >= 0)
        {
            _frames.RemoveAt(_selected);
            _selected = -1;
            SelectedChanged?.Invoke(this, EventArgs.Empty);
        }
        else if (_pressFrame is { } pressed && SelectedIndex >= 0 && was is Drag.Move or Drag.Resize)
        {
            _frames[_selected] = pressed;
            FrameMoving?.Invoke(this, (_selected, pressed));
        }
        LetGo();
        InvalidateVisual();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        _held = null;
        Cancel();
        base.OnPointerCaptureLost(e);
    }

    /// <summary>The right-click menu for the frame under <paramref name="at"/>.</summary>
    public ContextMenu? MenuAt(Point at)
    {
        if (!_editable || Scale <= 0)
        {
            return null;
        }
        var index = FrameUnder(at);
        if (index >= 0)
        {
            Select(index);
        }
        var remove = new MenuItem
        {
            Header = "Remove frame",
            InputGesture = new KeyGesture(Key.Delete),
            IsEnabled = index >= 0,
        };
        remove.Click += (_, _) => Remove(index);

        var removeAll = new MenuItem
        {
            Header = "Remove all frames",
            IsEnabled = _frames.Count > 0,
        };
        removeAll.Click += (_, _) => RemoveAll();

        return new ContextMenu { Items = { remove, removeAll } };
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _drag != Drag.None)
        {
            Cancel();
            e.Handled = true;
        }
        else if (e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.None && SelectedIndex >= 0 && _editable && _drag == Drag.None)
        {
            Remove(_selected);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && SelectedIndex >= 0)
        {
            Select(-1);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    private void Select(int index)
    {
        if (index == _selected)
        {
            return;
        }
        _selected = index;
        InvalidateVisual();
        SelectedChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Remove(int index)
    {
        if (index < 0 || index >= _frames.Count)
        {
            return;
        }
        _frames.RemoveAt(index);
        _selected = -1;
        InvalidateVisual();
        SelectedChanged?.Invoke(this, EventArgs.Empty);
        Changed();
    }

    private void Changed() => FramesChanged?.Invoke(this, [.. _frames]);
}
