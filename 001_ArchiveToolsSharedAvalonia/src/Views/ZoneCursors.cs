/*
 * Supplies cursors for drag and pan gestures: stock cursors are created once per type and cached,
 * and four custom cursors are drawn on first read. Make and Hand each pass a drawing callback to
 * Drawn, which renders it into a 32x32 bitmap and wraps that bitmap as a cursor with the given
 * hotspot.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;

namespace ArchiveTools.Shared.Views;

/// Cached stock cursors, plus drawn cursors: a drag arrow with a box (with a plus for
/// copy) and an open or closed grab hand.
public static class ZoneCursors
{
    private static readonly Dictionary<StandardCursorType, Cursor> Standards = new();

    private static readonly IPen Black =
        new ImmutablePen(Brushes.Black, 1, null, PenLineCap.Flat, PenLineJoin.Round);

    public static Cursor DragMove => _dragMove ??= Make(copy: false);

    public static Cursor DragCopy => _dragCopy ??= Make(copy: true);

    public static Cursor OpenHand => _openHand ??= Hand(closed: false);

    public static Cursor ClosedHand => _closedHand ??= Hand(closed: true);

    /// <summary>
    /// Each field stays null until its property is first read, and then holds that one instance.
    /// </summary>
    private static Cursor? _dragMove, _dragCopy, _openHand, _closedHand;

    public static Cursor Standard(StandardCursorType type)
    {
        // A cursor is built only on the first request for a type; later calls return the same
        // instance.
        if (!Standards.TryGetValue(type, out var c))
            Standards[type] = c = new Cursor(type);
        return c;
    }

    private static Cursor Hand(bool closed)
    {
        // Outline-stroke drawing with a 1px black pen.
        var geometry = closed
            ? "M6.5,10.5 C6.5,8.5 8.5,8 9.5,9.5 L9.5,8.5 C9.5,7 12,7 12,8.5 L12,8.5 C12,7 14.5,7 14.5,8.5 L14.5,9 C14.5,7.5 17,7.5 17,9 L17,9.5 C17,8 19.5,8 19.5,9.5 L19.5,15 C19.5,19 17,21.5 13.5,21.5 C10,21.5 8.5,19.5 7.5,17.5 L6.5,14.5 Z"
            : "M9.5,15.5 L9.5,5 C9.5,3.5 12,3.5 12,5 L12,11 L12,3.5 C12,2 14.5,2 14.5,3.5 L14.5,11 L14.5,4.5 C14.5,3 17,3 17,4.5 L17,11.5 L17,6.5 C17,5 19.5,5 19.5,6.5 L19.5,15 C19.5,19 17,21.5 13.5,21.5 C10.5,21.5 9,20 7.5,17.5 L5,13.5 C4,12 5.5,10.5 7,11.5 Z";

        // The hotspot at 12,12 sits inside the hand drawing rather than at a tip.
        return Drawn(dc =>
            {
                dc.DrawGeometry(Brushes.White, Black, Geometry.Parse(geometry));
            },
            hotX: 12, hotY: 12);
    }

    private static Cursor Make(bool copy)
    {
        // The hotspot at 0,0 is the arrow's tip.
        return Drawn(dc =>
            {
                // Standard arrow, same outline-stroke convention.
                var arrow =
                    "M0.5,0.5 L0.5,16.5 L4.5,12.5 " +
                    "L7.5,19.5 L9.5,18.5 L6.5,11.5 " +
                    "L11.5,11.5 Z";

                dc.DrawGeometry(Brushes.White, Black, Geometry.Parse(arrow));

                // The box spans 10.5 to 22.5 across and 19.5 to 28.5 down, so it sits below and
                // right of the arrow and stays inside 32x32.
                dc.DrawRectangle(Brushes.White, Black, new Rect(10.5, 19.5, 12, 9));

                if (copy)
                {
                    // The plus is centred in the box: 10.5 + 12/2 = 16.5 across and 19.5 + 9/2 =
                    // 24 down, with 3px arms.
                    dc.DrawLine(Black, new Point(16.5, 21), new Point(16.5, 27));
                    dc.DrawLine(Black, new Point(13.5, 24), new Point(19.5, 24));
                }
            },
            hotX: 0,
            hotY: 0);
    }

    private static Cursor Drawn(Action<DrawingContext> draw, int hotX, int hotY)
    {
        var rtb = new RenderTargetBitmap(new PixelSize(32, 32));
        // The drawing context is disposed before the bitmap is wrapped, so all drawing is finished
        // when the cursor is created.
        using (var dc = rtb.CreateDrawingContext())
            draw(dc);
        return new Cursor(rtb, new PixelPoint(hotX, hotY));
    }
}
