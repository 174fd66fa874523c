namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// <para>
/// Some edits to how a picture is shown: turned a quarter, a half or three
/// quarters, shown a little to the side, cut down — and any of that
/// together.
/// </para>
/// <para>
/// Each step works on the picture as the steps before it have left it.
/// </para>
/// </summary>
public sealed class PictureEdit
{
    /// <summary>Nothing at all: the picture as it stands.</summary>
    public static readonly PictureEdit None = new(0, 0, Array.Empty<EditStep>());

    private PictureEdit(int width, int height, IReadOnlyList<EditStep> steps)
    {
        Width = width;
        Height = height;
        Steps = steps;
    }

    /// <summary>An edit of this picture: nothing done to it yet.</summary>
    public static PictureEdit For(int width, int height) => new(width, height, Array.Empty<EditStep>());

    /// <summary>The picture's width, in whole pixels, before any of this.</summary>
    public int Width { get; }

    /// <summary>The picture's height, in whole pixels, before any of this.</summary>
    public int Height { get; }

    /// <summary>What is done to the picture, in the order it is done.</summary>
    public IReadOnlyList<EditStep> Steps { get; }

    /// <summary>Nothing is done to it at all.</summary>
    public bool IsEmpty => Steps.Count == 0;

    /// <summary>Only turns a quarter, a half or three quarters have been done.</summary>
    public bool OnlyTurns => Steps.All(s => s is TurnStep);

    /// <summary>
    /// A whole number of quarter turns in "the way the camera was held", given
    /// only when that is all that has been done.
    /// </summary>
    public int Quarters => OnlyTurns ? Steps.Sum(s => ((TurnStep)s).Quarters) % 4 : 0;

    /// <summary>A turn of one kind or another has been done.</summary>
    public bool Turned => Steps.Any(s => s is TurnStep);

    /// <summary>The picture has been shown a little to the side.</summary>
    public bool Straightened => Steps.Any(s => s is StraightenStep);

    /// <summary>The picture has been cut down.</summary>
    public bool Cropped => Steps.Any(s => s is CropStep);

    /// <summary>
    /// This edit, saying the picture is this size: for a size that is known
    /// only once the file has told us.
    /// </summary>
    public PictureEdit Sized(int width, int height) => new(width, height, Steps);

    /// <summary>
    /// A quarter turn or more of the picture, counted to the <i>right</i>. The
    /// turn adds to a turn that directly preceded it rather than standing beside
    /// it: the two are one turn between them, not two, and a picture that is
    /// turned back to where it was is turned not at all.
    /// </summary>
    public PictureEdit Turn(int quarters)
    {
        // Brings any count into 0–3, negatives included: -1 becomes 3, three turns to the right
        // being one to the left.
        quarters = ((quarters % 4) + 4) % 4;
        if (quarters == 0) return this;
        if (Steps.Count > 0 && Steps[^1] is TurnStep last)
        {
            // The two turns fold into one, modulo four: a last step of 3 plus a new 1 makes 0, so
            // the last step is dropped rather than replaced.
            int total = (last.Quarters + quarters) % 4;
            return With(Steps.Count - 1, total == 0 ? null : new TurnStep(total));
        }
        return With(Steps.Count, new TurnStep(quarters));
    }

    /// <summary>
    /// The picture turned by a small angle, in degrees, to put it straight; an
    /// angle too small to matter does nothing. It needs the picture's own size.
    /// </summary>
    public PictureEdit Straighten(double degrees)
    {
        if (Math.Abs(degrees) < 1e-9) return this;
        RequireSize();
        return With(Steps.Count, new StraightenStep(degrees));
    }

    /// <summary>
    /// A rectangle cut from the picture. It can only be taken against the way
    /// the picture has been seen: a square cut across a turned picture is a
    /// square of what is seen, not the rectangle of the page it came off. A cut
    /// straight after another cut is one cut between them.
    /// </summary>
    public PictureEdit Crop(int x, int y, int width, int height)
    {
        RequireSize();
        var (w, h) = Size;
        // Bounds are taken against the size after every step so far, so a cut after a quarter turn
        // uses the turned width and height.
        if (x < 0 || y < 0 || width < 1 || height < 1 || x + width > w || y + height > h)
            throw new ArgumentOutOfRangeException(nameof(width), "The crop is not inside the picture.");
        // A cut of the whole picture changes nothing and is not recorded.
        if (x == 0 && y == 0 && width == w && height == h) return this;
        // The new cut was checked against the size left by the earlier cut, so its origin is
        // relative to that cut. A cut at (100, 50) followed by one at (10, 20) becomes one cut at
        // (110, 70) with the new size.
        if (Steps.Count > 0 && Steps[^1] is CropStep repeated)
            return With(Steps.Count - 1, new CropStep(repeated.X + x, repeated.Y + y, width, height));
        return With(Steps.Count, new CropStep(x, y, width, height));
    }

    private void RequireSize()
    {
        if (Width < 1 || Height < 1)
            throw new InvalidOperationException("A straighten or a crop needs the picture's size.");
    }

    private PictureEdit With(int at, EditStep? step)
    {
        var steps = Steps.ToList();
        // An index inside the list replaces the step there; an index equal to the count appends.
        // With a null step the step at that index is only removed.
        if (at < steps.Count) steps.RemoveAt(at);
        if (step != null) steps.Insert(Math.Min(at, steps.Count), step);
        return new PictureEdit(Width, Height, steps);
    }

    /// <summary>This size of picture, once every step is done.</summary>
    public (int Width, int Height) Size => SizeAfter(Steps.Count);

    /// <summary>This size of picture, once the first <paramref name="count"/> steps are done.</summary>
    public (int Width, int Height) SizeAfter(int count)
    {
        int width = Width, height = Height;
        for (int i = 0; i < count; i++) (width, height) = Steps[i].After(width, height);
        return (width, height);
    }

    /// <summary>Everything done, as one change of coordinates.</summary>
    public PlaneTransform Forward
    {
        get
        {
            int width = Width, height = Height;
            var map = PlaneTransform.Identity;
            foreach (var step in Steps)
            {
                // Each step's change is built from the size it receives, so it is taken before the
                // size is moved on; a quarter turn swaps width and height for the steps after it.
                map = map.Then(step.Forward(width, height));
                (width, height) = step.After(width, height);
            }
            return map;
        }
    }

    /// <summary>
    /// For a place on what has been done, the place on this picture as it
    /// stands that is put there — <c>null</c> where it is not on the picture
    /// at all, which is where the edit has left that part out.
    /// </summary>
    public (double X, double Y)? Source(double x, double y)
        => new EditMap(this).From(x, y, out double sourceX, out double sourceY) ? (sourceX, sourceY) : null;

    /// <summary>
    /// How many quarter turns the turn steps make between them, whatever else
    /// has been done.
    /// </summary>
    public int AllQuarters => Steps.OfType<TurnStep>().Sum(t => t.Quarters) % 4;

    /// <summary>
    /// What has been done, in words:
    /// "turned left, straightened 2.50° and cropped to 1200 × 800 pixels".
    /// </summary>
    public string Said
    {
        get
        {
            var said = Steps.Select(step => step switch
            {
                TurnStep { Quarters: 1 } => "turned right",
                TurnStep { Quarters: 2 } => "turned 180°",
                TurnStep => "turned left",
                StraightenStep s => $"straightened {Math.Abs(s.Degrees):0.00}°",
                CropStep c => $"cropped to {c.Width} × {c.Height} pixels",
                _ => "",
            }).ToList();
            // One entry is given as is and none gives an empty string; more than one reads "a, b
            // and c".
            return said.Count < 2
                ? string.Concat(said)
                : string.Join(", ", said.Slice(0, said.Count - 1)) + " and " + said[^1];
        }
    }
}

/// <summary>
/// A picture and the edit done to it, as one way of saying where a place on
/// one of them is put on the other. Held so that many places are worked out
/// against the same edit once rather than on every one.
/// </summary>
public sealed class EditMap
{
    private readonly PlaneTransform[] _back;
    private readonly (int Width, int Height)[] _sizes;
    private const double Slack = 1e-7;

    /// <param name="edit">The edit to put down.</param>
    public EditMap(PictureEdit edit)
    {
        var steps = edit.Steps;
        var sizes = new (int Width, int Height)[steps.Count + 1];
        sizes[0] = (edit.Width, edit.Height);
        for (int i = 0; i < steps.Count; i++)
            sizes[i + 1] = steps[i].After(sizes[i].Width, sizes[i].Height);

        _back = new PlaneTransform[steps.Count];
        // Drops the final size, so _sizes[i] is the size going into step i, the picture each
        // back-mapped point must fall inside.
        _sizes = sizes[..^1];

        var map = PlaneTransform.Identity;
        for (int i = steps.Count - 1; i >= 0; i--)
        {
            // Going from the last step back, _back[i] takes a point on the finished picture all
            // the way back to the input of step i.
            map = map.Then(steps[i].Forward(sizes[i].Width, sizes[i].Height).Inverted());
            _back[i] = map;
        }
    }

    /// <summary>
    /// For a place on the picture as it will be, the place on this one that is
    /// put there; <c>false</c> where it is not on the picture at all — which is
    /// where one of the edits has left that part out.
    /// </summary>
    public bool From(double x, double y, out double sourceX, out double sourceY)
    {
        sourceX = x;
        sourceY = y;
        // Every check starts from the finished point, not from the previous result. A point is
        // given back only if it lies inside the input of every step, and the first step it falls
        // outside ends the search. With no steps the point comes back unchanged.
        for (int i = _back.Length - 1; i >= 0; i--)
        {
            var back = _back[i];
            // Row-vector form: the point is multiplied by the matrix on its left, then offset.
            double px = x * back.M11 + y * back.M21 + back.OffsetX;
            double py = x * back.M12 + y * back.M22 + back.OffsetY;
            // The slack lets points on an edge survive rounding in the inverted transforms.
            if (px < -Slack || py < -Slack || px > _sizes[i].Width + Slack || py > _sizes[i].Height + Slack)
                return false;
            (sourceX, sourceY) = (px, py);
        }
        return true;
    }
}
