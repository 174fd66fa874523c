using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ScanApp.Infrastructure;
using ScanApp.Views;

namespace ScanApp.Dialogs;

/// <summary>
/// The glass of each scanner it found, which it told us and which can be not true. A flatbed's glass is smaller than what the scanner says at its corners, and the preview fails outright when asked for more than the glass, so the real size is typed here and used instead.
/// </summary>
public sealed class GlassCard : ContentControl
{
    internal readonly List<(ScannerGlass Glass, TextBlock Says, TextBox Width, TextBox Height, TextBlock Unit)> Boxes = new();

    private bool _inches;

    public GlassCard(IEnumerable<ScannerGlass> glasses, bool inches)
    {
        _inches = inches;
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(Build.Row(Build.CardTitle("Glass"), Build.Hint("A scanner that says its glass is larger than it is refuses the whole glass: the preview fails. Set the glass's size here. Empty is the scanner's own.")));
        foreach (var glass in glasses.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Only a size set earlier fills the box; 0 leaves it empty, with the scanner's own
            // size as the hint.
            var width = new TextBox { Width = 80, Text = glass.Width > 0 ? Shown(glass.Width) : "", PlaceholderText = Shown(glass.SaidWidth) };
            var height = new TextBox { Width = 80, Text = glass.Height > 0 ? Shown(glass.Height) : "", PlaceholderText = Shown(glass.SaidHeight) };
            var unit = Build.SideLabel(Unit);
            var says = Build.SideLabel(Said(glass));
            Boxes.Add((glass, says, width, height, unit));
            stack.Children.Add(new StackPanel { Spacing = 4, Children = { Build.FieldLabel(glass.Name), says, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Build.SideLabel("Width"), width, Build.SideLabel("Height"), height, unit } } } });
        }
        if (Boxes.Count == 0)
        {
            stack.Children.Add(Build.SideLabel("Each scanner is listed here once ScanApp has opened it."));
        }
        Content = Build.Card(stack);
    }

    /// <summary>
    /// Swapping the unit between inches and millimetres changes what is typed, and so what is written back: thirteen stays thirteen inches, not thirteen millimetres, so the numbers on screen are converted rather than merely relabelled.
    /// </summary>
    public bool Inches
    {
        set
        {
            if (value == _inches) { return; }
            // Every box is read before the unit flips, because Typed converts by the unit in
            // force: "13" read as inches is 330.2 mm, which is then shown as "330.2" in
            // millimetres.
            var typed = Boxes.Select(b => (Width: Typed(b.Width.Text), Height: Typed(b.Height.Text))).ToList();
            _inches = value;
            for (var i = 0; i < Boxes.Count; i++)
            {
                var (glass, says, width, height, unit) = Boxes[i];
                var (w, h) = typed[i];
                // A box that is not a number keeps its text as typed; an empty one stays empty.
                if (w is { } typedWidth) { width.Text = typedWidth > 0 ? Shown(typedWidth) : ""; }
                if (h is { } typedHeight) { height.Text = typedHeight > 0 ? Shown(typedHeight) : ""; }
                width.PlaceholderText = Shown(glass.SaidWidth);
                height.PlaceholderText = Shown(glass.SaidHeight);
                unit.Text = Unit;
                says.Text = Said(glass);
            }
        }
    }

    /// <summary>The first glass typed larger than the scanner says it is, or which is not a number, with the fix, or nothing when every glass is fine.</summary>
    public (string Title, string Message)? Check()
    {
        foreach (var (glass, _, width, height, _) in Boxes)
        {
            if (Size(glass, width, height) is null)
            {
                return ($"The glass of {glass.Name} is not saved", $"Width and Height are each a number no larger than the scanner says, {Shown(glass.SaidWidth)} × {Shown(glass.SaidHeight)} {Unit}, or empty for the scanner's own.");
            }
        }
        return null;
    }

    /// <summary>Write the typed sizes onto the scanners they are of.</summary>
    public void Keep()
    {
        foreach (var (glass, _, width, height, _) in Boxes)
        {
            // A glass whose boxes Check would refuse is left as it was.
            if (Size(glass, width, height) is var (w, h))
            {
                glass.Width = w;
                glass.Height = h;
            }
        }
    }

    private (double Width, double Height)? Size(ScannerGlass glass, TextBox widthBox, TextBox heightBox)
    {
        // Values here are millimetres. The slack is half the last digit shown, so the scanner's
        // own size, rounded for the screen, can be typed back: 215.8 mm shows as 8.5 in, which
        // reads back as 215.9 mm, 0.1 over.
        var slack = _inches ? 0.13 : 0.05;
        // Empty reads as 0 and passes, which keeps the scanner's own size.
        if (Typed(widthBox.Text) is not { } w || Typed(heightBox.Text) is not { } h || w > glass.SaidWidth + slack || h > glass.SaidHeight + slack)
        {
            return null;
        }
        // Anything let through by the slack is brought back to what the scanner says.
        return (Math.Min(w, glass.SaidWidth), Math.Min(h, glass.SaidHeight));
    }

    private string Unit => _inches ? "in" : "mm";

    private string Said(ScannerGlass glass) => $"The scanner says: {Shown(glass.SaidWidth)} × {Shown(glass.SaidHeight)} {Unit}";

    /// <summary>
    /// Takes millimetres, the unit every size is held in; inches show two decimals, millimetres
    /// one.
    /// </summary>
    private string Shown(double mm) => _inches ? (mm / 25.4).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : mm.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>0 when it is empty, which is to take the scanner's own; null for something that is not a positive number, which is not saved at all rather than saved as the scanner's.</summary>
    private double? Typed(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }
        // Falls back to the invariant culture, so a point is read as the decimal mark even where
        // the culture uses a comma.
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var value)
            && !double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
        {
            return null;
        }
        // Zero or less is refused, so a typed 0 is not taken as empty. Inches become millimetres:
        // 8.5 in is 215.9 mm.
        return value > 0 ? value * (_inches ? 25.4 : 1) : null;
    }
}
