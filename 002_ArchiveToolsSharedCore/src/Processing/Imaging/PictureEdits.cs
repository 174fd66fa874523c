/*
 * Picture edits as steps, each giving the size it produces from an input size and the transform
 * that carries original points into that result.
 */
namespace ArchiveTools.Shared.Processing.Imaging;

public abstract record EditStep
{
    protected EditStep() { }

    protected EditStep(EditStep original) { }

    public abstract (int Width, int Height) After(int width, int height);

    // Where a point of the original goes.
    public abstract PlaneTransform Forward(int width, int height);
}

public sealed record TurnStep(int Quarters) : EditStep
{
    /// <summary>
    /// Odd quarter counts swap width and height.
    /// </summary>
    public override (int Width, int Height) After(int width, int height) => Quarters % 2 == 1 ? (height, width) : (width, height);

    public override PlaneTransform Forward(int width, int height) => Quarters switch
    {
        1 => new PlaneTransform(0, 1, -1, 0, height, 0),
        2 => new PlaneTransform(-1, 0, 0, -1, width, height),
        3 => new PlaneTransform(0, -1, 1, 0, 0, width),
        _ => PlaneTransform.Identity
    };
}

public sealed record StraightenStep(double Degrees) : EditStep
{
    /// <summary>
    /// Bounding box of the rotated rectangle. Subtracting 1e-6 before Ceiling keeps rounding noise
    /// from adding a pixel: at 90 degrees a 100 x 50 picture gives 50.000000000000006, which would
    /// otherwise round up to 51.
    /// </summary>
    public override (int Width, int Height) After(int width, int height)
    {
        double radians = Degrees * Math.PI / 180;
        double cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians));

        return (
            (int)Math.Ceiling(width * cos + height * sin - 1e-6),
            (int)Math.Ceiling(width * sin + height * cos - 1e-6));
    }

    public override PlaneTransform Forward(int width, int height)
    {
        (int newWidth, int newHeight) = After(width, height);
        double radians = Degrees * Math.PI / 180;
        double c = Math.Cos(radians), s = Math.Sin(radians);

        // Old coordinates times this plus an offset.
        return new PlaneTransform(c, s, -s, c,
            newWidth / 2.0 - c * width / 2 + s * height / 2,
            newHeight / 2.0 - s * width / 2 - c * height / 2);
    }
}

public sealed record CropStep(int X, int Y, int Width, int Height) : EditStep
{
    /// <summary>
    /// The result is the crop size whatever the input; Forward shifts the crop's corner to the
    /// origin.
    /// </summary>
    public override (int Width, int Height) After(int width, int height) => (Width, Height);

    public override PlaneTransform Forward(int width, int height) => PlaneTransform.Move(-X, -Y);
}
