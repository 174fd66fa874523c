using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace ArchiveTools.Shared.Views;

/// <summary>
/// The levels of a scan over its histogram: the black point, the white point and, between them, the grey
/// that becomes middle grey, which sets the gamma. Each handle is dragged along the strip under the histogram.
/// </summary>
public sealed class LevelsControl : Control
{
    private const double Strip = 14;
    private long[]? _histogram;
    private int _dragged = -1;

    public LevelsControl() => Height = 84;

    public int Black { get; private set; }
    public int White { get; private set; } = 255;
    public double Gamma { get; private set; } = 1;

    /// <summary>The 256 counts drawn behind the handles, or none.</summary>
    public long[]? Histogram
    {
        get => _histogram;
        set { _histogram = value; InvalidateVisual(); }
    }

    /// <summary>Raised when a handle is dragged; Set raises nothing.</summary>
    public event EventHandler? Changed;

    public void Set(int black, int white, double gamma)
    {
        Black = Math.Clamp(black, 0, 254);
        White = Math.Clamp(white, Black + 1, 255);
        Gamma = Math.Clamp(gamma, 0.1, 10);
        InvalidateVisual();
    }

    // The grey the middle handle stands at: the input that the levels make 0.5.
    private double Middle => Black + (White - Black) * Math.Pow(0.5, Gamma);

    private double XOf(double level) => level / 255 * Math.Max(1, Bounds.Width - 1);

    private double LevelAt(double x) => Math.Clamp(x / Math.Max(1, Bounds.Width - 1) * 255, 0, 255);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var at = e.GetPosition(this);
        var handles = new[] { XOf(Black), XOf(Middle), XOf(White) };
        int nearest = Enumerable.Range(0, 3).MinBy(i => Math.Abs(handles[i] - at.X));
        if (Math.Abs(handles[nearest] - at.X) > 8) return;
        _dragged = nearest;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (_dragged < 0) return;
        double level = LevelAt(e.GetPosition(this).X);
        switch (_dragged)
        {
            case 0: Black = (int)Math.Round(Math.Clamp(level, 0, White - 2)); break;
            case 2: White = (int)Math.Round(Math.Clamp(level, Black + 2, 255)); break;
            default:
                double share = Math.Clamp((level - Black) / Math.Max(1, White - Black), 0.01, 0.99);
                Gamma = Math.Clamp(Math.Round(Math.Log(share) / Math.Log(0.5), 2), 0.1, 10);
                break;
        }
        InvalidateVisual();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        _dragged = -1;
        e.Pointer.Capture(null);
    }

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width, chart = Math.Max(0, Bounds.Height - Strip);
        var ink = this.FindResource("MutedTextBrush") as IBrush ?? Brushes.Gray;
        context.FillRectangle(this.FindResource("SurfaceBrush") as IBrush ?? Brushes.White, new Rect(0, 0, width, chart));
        if (_histogram is { Length: 256 } counts && counts.Max() is > 0 and var most)
            for (int i = 0; i < 256; i++)
            {
                double height = chart * Math.Sqrt(counts[i] / (double)most);
                context.FillRectangle(ink, new Rect(XOf(i), chart - height, Math.Max(1, width / 256), height));
            }
        var pen = new Pen(ink, 1);
        Handle(context, XOf(Black), chart, Brushes.Black, pen);
        Handle(context, XOf(Middle), chart, Brushes.Gray, pen);
        Handle(context, XOf(White), chart, Brushes.White, pen);
    }

    private static void Handle(DrawingContext context, double x, double top, IBrush fill, IPen pen)
    {
        var triangle = new PolylineGeometry([new Point(x, top + 1), new Point(x + 6, top + Strip - 1), new Point(x - 6, top + Strip - 1)], true);
        context.DrawGeometry(fill, pen, triangle);
    }
}
