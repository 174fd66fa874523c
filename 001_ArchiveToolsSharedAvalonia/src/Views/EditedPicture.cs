using ArchiveTools.Shared.Processing.Imaging;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace ArchiveTools.Shared.Views;

/// <summary>Draws a picture as its edit turns, straightens and crops it: the screen's counterpart of EditedPixels.</summary>
public static class EditedPicture
{
    public static void Draw(DrawingContext dc, Bitmap picture, PictureEdit edit)
    {
        var clips = new Stack<IDisposable>();
        var (width, height) = edit.Size;
        clips.Push(dc.PushClip(new Rect(0, 0, width, height)));

        // Each crop leaves out what lies outside it, wherever the steps after it carry that.
        (int Width, int Height) size = (edit.Width, edit.Height);
        for (int k = 0; k < edit.Steps.Count; k++)
        {
            size = edit.Steps[k].After(size.Width, size.Height);
            if (edit.Steps[k] is not CropStep) continue;
            var rest = PlaneTransform.Identity;
            var later = size;
            for (int j = k + 1; j < edit.Steps.Count; j++)
            {
                rest = rest.Then(edit.Steps[j].Forward(later.Width, later.Height));
                later = edit.Steps[j].After(later.Width, later.Height);
            }
            var corners = new[] { (0.0, 0.0), (size.Width, 0.0), (size.Width, size.Height), (0.0, size.Height) }
                .Select(c => rest.Apply(c.Item1, c.Item2)).Select(p => new Point(p.X, p.Y)).ToList();
            clips.Push(dc.PushGeometryClip(new PolylineGeometry(corners, true)));
        }

        var f = edit.Forward;
        using (dc.PushTransform(new Matrix(f.M11, f.M12, f.M21, f.M22, f.OffsetX, f.OffsetY)))
            dc.DrawImage(picture, new Rect(0, 0, edit.Width, edit.Height));
        while (clips.Count > 0) clips.Pop().Dispose();
    }
}
