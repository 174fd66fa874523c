/*
 * Draws a translucent blue selection frame with eight square resize handles and a move circle at
 * its centre. It also tests a point against that same layout. Under and DrawHandles both walk the
 * Handles array through HandleAt, so each handle's position is defined in one place. CursorFor
 * maps the edge flags that Under returns to a resize cursor.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ArchiveTools.Shared.Views;

public static class FrameHandles
{
    public const double Least = 10;

    const double Square = 8;

    /// <summary>
    /// Half the width of a handle's grab zone: 8 / 2 + 3 = 7, so the zone is 15 units square,
    /// larger than the drawn 8-unit square.
    /// </summary>
    const double SquareReach = Square / 2 + 3;

    const double Circle = 12;

    public const double DragStart = 3;

    public static readonly IBrush Wash = new ImmutableSolidColorBrush(Color.FromArgb(50, 0, 0, 255));

    public static readonly IBrush Blue = new ImmutableSolidColorBrush(Color.FromRgb(0, 0, 255));

    public static readonly IPen Outline = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(0, 0, 255)));

    static readonly IBrush HandleFill = new ImmutableSolidColorBrush(Color.FromArgb(230, 255, 255, 255));

    static readonly IPen CrossPen = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(0, 0, 255)), 1.5,
        lineCap: PenLineCap.Round);

    /// <summary>
    /// Corners come before edge midpoints, and Under returns the first match, so a corner wins
    /// where zones overlap on a small frame.
    /// </summary>
    static readonly FrameEdges[] Handles =
    [
        FrameEdges.Left | FrameEdges.Top,
        FrameEdges.Top | FrameEdges.Right,
        FrameEdges.Right | FrameEdges.Bottom,
        FrameEdges.Left | FrameEdges.Bottom,
        FrameEdges.Top, FrameEdges.Right, FrameEdges.Bottom, FrameEdges.Left
    ];

    /// <summary>
    /// Left is checked before Right and Top before Bottom. An axis with neither flag takes the
    /// midpoint, so Top on a frame spanning 0 to 100 gives (50, 0).
    /// </summary>
    static Point HandleAt(Rect rect, FrameEdges edges)
    {
        var x = edges.HasFlag(FrameEdges.Left) ? rect.Left
            : edges.HasFlag(FrameEdges.Right) ? rect.Right : (rect.Left + rect.Right) / 2;

        var y = edges.HasFlag(FrameEdges.Top) ? rect.Top
            : edges.HasFlag(FrameEdges.Bottom) ? rect.Bottom : (rect.Top + rect.Bottom) / 2;

        return new Point(x, y);
    }

    static Point Centre(Rect rect) => new((rect.Left + rect.Right) / 2, (rect.Top + rect.Bottom) / 2);

    public static (bool Move, FrameEdges Edges) Under(Rect rect, Point screen)
    {
        foreach (var edges in Handles)
        {
            var handle = HandleAt(rect, edges);

            if (Math.Abs(screen.X - handle.X) <= SquareReach &&
                Math.Abs(screen.Y - handle.Y) <= SquareReach)
            {
                return (false, edges);
            }
        }

        // This is reached only when no handle zone holds the point, so handles beat the move
        // circle on a tiny frame. Outside both, the result is None with Move false.
        return Point.Distance(screen, Centre(rect)) <= Circle ? (true, FrameEdges.None) : (false, FrameEdges.None);
    }

    /// <summary>
    /// Any value not listed, including None, falls back to the arrow cursor.
    /// </summary>
    public static Cursor CursorFor(FrameEdges edges) => edges switch
    {
        var e when e == (FrameEdges.Left | FrameEdges.Top) => ZoneCursors.Standard(StandardCursorType.TopLeftCorner),
        var e when e == (FrameEdges.Right | FrameEdges.Bottom) => ZoneCursors.Standard(StandardCursorType.BottomRightCorner),
        var e when e == (FrameEdges.Top | FrameEdges.Right) => ZoneCursors.Standard(StandardCursorType.TopRightCorner),
        var e when e == (FrameEdges.Left | FrameEdges.Bottom) => ZoneCursors.Standard(StandardCursorType.BottomLeftCorner),
        FrameEdges.Left or FrameEdges.Right => ZoneCursors.Standard(StandardCursorType.SizeWestEast),
        FrameEdges.Top or FrameEdges.Bottom => ZoneCursors.Standard(StandardCursorType.SizeNorthSouth),
        _ => ZoneCursors.Standard(StandardCursorType.Arrow)
    };

    /// <summary>
    /// Rounds to whole units, then adds 0.5 so a one-unit outline sits centred on pixel rows. For
    /// example, Left 10.4 becomes 10.5, and a width of -3 becomes 0.
    /// </summary>
    public static Rect Snapped(Rect rect) =>
        new(Math.Round(rect.Left) + 0.5, Math.Round(rect.Top) + 0.5,
            Math.Max(0, Math.Round(rect.Width)), Math.Max(0, Math.Round(rect.Height)));

    public static void Draw(DrawingContext dc, Rect rect) =>
        dc.DrawRectangle(Wash, Outline, Snapped(rect));

    public static void DrawHandles(DrawingContext dc, Rect rect)
    {
        foreach (var edges in Handles)
        {
            var handle = HandleAt(rect, edges);

            // Each 8-unit square is centred on its handle and snapped like the frame, so a handle
            // at x 100 gets its left edge at 96.5.
            dc.DrawRectangle(Brushes.White, Outline,
                new Rect(Math.Round(handle.X - Square / 2) + 0.5,
                    Math.Round(handle.Y - Square / 2) + 0.5, Square, Square));
        }

        var centre = Centre(rect);

        dc.DrawEllipse(HandleFill, Outline, centre, Circle, Circle);
        dc.DrawLine(CrossPen, new Point(centre.X - 7, centre.Y), new Point(centre.X + 7, centre.Y));
        dc.DrawLine(CrossPen, new Point(centre.X, centre.Y - 7), new Point(centre.X, centre.Y + 7));

        // Draws arrowheads at the four cross tips. Each tip gets two 2.5-unit strokes angled back
        // toward the centre, one on either side, so (1, 0) ends at (tip.X - 2.5, tip.Y ± 2.5).
        foreach (var (across, along) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            var tip = new Point(centre.X + across * 7, centre.Y + along * 7);

            dc.DrawLine(CrossPen, tip,
                new Point(tip.X - across * 2.5 - along * 2.5, tip.Y - along * 2.5 - across * 2.5));

            dc.DrawLine(CrossPen, tip,
                new Point(tip.X - across * 2.5 + along * 2.5, tip.Y - along * 2.5 + across * 2.5));
        }
    }
}
