using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ArchiveTools.Shared.Views;

// The two skew arcs and their grab handles: drawing, hit-testing and the angle a drag picks.
public static class SkewArcs
{
    /// <summary>
    /// Matches the 45° arc ends, so a clamped handle always stays on a drawn arc.
    /// </summary>
    public const double MaxSkew = 45;
    public const double HandleSize = 16;
    /// <summary>
    /// Nearly twice the sphere's radius of 8, so a press just outside the sphere still grabs it.
    /// </summary>
    public const double HitRadius = 15;

    // The arcs are blue and the spheres sit on the grab points.
    private static readonly IPen ArcPen = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(0x00, 0x00, 0xD1)), 1.5);
    public static readonly IBrush SphereFill = new ImmutableRadialGradientBrush(
        [
            new ImmutableGradientStop(0, Colors.White),
            new ImmutableGradientStop(0.35, Color.FromRgb(0x7C, 0xC4, 0xFF)),
            new ImmutableGradientStop(1, Color.FromRgb(0x10, 0x5C, 0xC8)),
        ],
        center: new RelativePoint(0.45, 0.45, RelativeUnit.Relative),
        gradientOrigin: new RelativePoint(0.35, 0.30, RelativeUnit.Relative),
        radiusX: new RelativeScalar(0.6, RelativeUnit.Relative),
        radiusY: new RelativeScalar(0.6, RelativeUnit.Relative));

    public static readonly IPen SpherePen = new ImmutablePen(
        new ImmutableSolidColorBrush(Color.FromRgb(0x0A, 0x3F, 0x8F)));

    // The orbit's own square: the pane inset by the eight margin and the scroll bars, centred,
    // so the corners ride at radius side/sqrt 2 for every skew.
    public static Rect Square(Size pane, double scrollBars = 0)
    {
        var m = 8 + scrollBars;
        var inner = Math.Max(0, pane.Width - 2 * m);
        var vertical = Math.Max(0, pane.Height - 2 * m);
        // Dividing by sin 45° lets the side grow to vertical·√2, so the 45° arcs, which span
        // side/√2 in height, fill the inset height exactly. For a 200×100 pane: inner 184,
        // vertical 84, side = min(184, 118.8) = 118.8, arc height 84.
        var side = Math.Min(inner, vertical / Math.Sin(Math.PI / 4));
        return new Rect(m + 0.5 * inner - 0.5 * side, m + 0.5 * vertical - 0.5 * side, side, side);
    }

    // The two grab points on the circle around the square, at the angle in degrees (clamped to
    // MaxSkew either way). The left is -1, the right +1.
    public static (Point Left, Point Right) Handles(Rect square, double degrees)
    {
        var a = Math.Clamp(degrees, -MaxSkew, MaxSkew) * Math.PI / 180;
        var r = 0.5 * square.Width;
        var center = new Point(square.X + r, square.Y + r);
        var dx = Math.Cos(a) * r;
        var dy = Math.Sin(a) * r;
        // Y grows downward, so a positive angle lowers the right handle and raises the left.
        return (new Point(center.X - dx, center.Y - dy), new Point(center.X + dx, center.Y + dy));
    }

    public static void Draw(DrawingContext dc, Size pane, double degrees)
    {
        var square = Square(pane);
        var r = 0.5 * square.Width;
        if (r <= 1)
        {
            return;
        }
        // The right and the left arc, each running between two corners of the square.
        var center = new Point(square.X + r, square.Y + r);
        var dx = r * Math.Cos(Math.PI / 4);
        var dy = r * Math.Sin(Math.PI / 4);
        var figure = new StreamGeometry();
        using (var g = figure.Open())
        {
            g.BeginFigure(new Point(center.X + dx, center.Y - dy), false);
            // Small clockwise arcs, so the right one passes through the circle's rightmost point
            // and the left one through its leftmost.
            g.ArcTo(new Point(center.X + dx, center.Y + dy), new Size(r, r), 0, false, SweepDirection.Clockwise);
            g.EndFigure(false);
            g.BeginFigure(new Point(center.X - dx, center.Y + dy), false);
            g.ArcTo(new Point(center.X - dx, center.Y - dy), new Size(r, r), 0, false, SweepDirection.Clockwise);
            g.EndFigure(false);
        }
        dc.DrawGeometry(null, ArcPen, figure);

        var (left, right) = Handles(square, degrees);
        // Spheres are drawn after the arcs so they paint over them.
        DrawSphere(dc, left);
        DrawSphere(dc, right);
    }

    // One grab sphere, HandleSize across, centred on the point.
    public static void DrawSphere(DrawingContext dc, Point at)
    {
        dc.DrawEllipse(SphereFill, SpherePen, at, HandleSize / 2, HandleSize / 2);
    }

    // Which grab point a press starts - only one within reach (a press elsewhere picks none),
    // the nearer one when both are.
    public static int HandleAt(Size pane, double degrees, Point at)
    {
        var square = Square(pane);
        if (square.Width <= 2)
        {
            return 0;
        }
        var (left, right) = Handles(square, degrees);
        var dl = Point.Distance(left, at);
        var dr = Point.Distance(right, at);
        // On a tie the left handle wins.
        return (dl <= HitRadius || dr <= HitRadius) ? (dl <= dr ? -1 : +1) : 0;
    }

    // The angle the pointer's height picks for a handle: the inverse of the position above,
    // clamped to MaxSkew.
    public static double? AngleAt(Size pane, int handle, double y)
    {
        var square = Square(pane);
        var r = 0.5 * square.Width;
        if (r <= 1 || handle == 0)
        {
            return null;
        }
        // Clamping keeps dy/r within [-1, 1], so Asin never returns NaN when the pointer leaves
        // the circle's height.
        var dy = Math.Clamp(y - (square.Y + r), -r, r);
        var degrees = Math.Asin(dy / r) * 180 / Math.PI;
        if (handle < 0)
        {
            // The left handle moves opposite to the angle, so its sign is flipped to match
            // Handles.
            degrees = -degrees;
        }
        return Math.Clamp(degrees, -MaxSkew, MaxSkew);
    }
}
