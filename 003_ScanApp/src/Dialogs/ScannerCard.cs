using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using ArchiveTools.Shared.Scanning;
using ScanApp.Infrastructure;
using ScanApp.Views;

namespace ScanApp.Dialogs;

// The scanner settings: for each scanner the glass it scans and the brightness and
// the contrast it is set to, each a TextBox where empty is the scanner's own.
public sealed class ScannerCard : ContentControl
{
    /// <summary>
    /// One Boxes entry is added for every scanner, in name order, even one with no boxes at all.
    /// The Inches setter relies on this to pair its list of readings with Scanners by index.
    /// </summary>
    public ScannerCard(IEnumerable<ScannerSettings> scanners, bool inches)
    {
        Scanners = [];
        _inches = inches;

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(Build.Row(
            Build.CardTitle("Scanners"),
            Build.Hint("Glass: a scanner that says its glass is larger than it is refuses the " +
                       "whole glass, and the preview fails. Brightness and Contrast: set on the " +
                       "scanner before every scan and preview. Empty is the scanner's own.")));

        foreach (var scanner in scanners.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var card = new StackPanel { Spacing = 4 };
            card.Children.Add(Build.FieldLabel(scanner.Name));
            TextBlock? said = null, unit = null;
            TextBox? width = null, height = null, brightness = null, contrast = null;
            // Glass boxes are built only when the scanner reports both sides above zero. Otherwise
            // Said, Width, Height and Unit stay null, and Check, Keep and Inches skip the scanner
            // by testing Width.
            if (scanner.SaidWidth > 0 && scanner.SaidHeight > 0)
            {
                // A stored size of zero or less is shown as an empty box, which means the
                // scanner's own. The placeholder shows the size the scanner reports, in the
                // current unit.
                width = new TextBox { Width = 80, Text = scanner.Width > 0 ? Shown(scanner.Width) : "", PlaceholderText = Shown(scanner.SaidWidth) };
                height = new TextBox { Width = 80, Text = scanner.Height > 0 ? Shown(scanner.Height) : "", PlaceholderText = Shown(scanner.SaidHeight) };
                unit = Build.SideLabel(Unit);
                said = Build.SideLabel(Said(scanner));
                card.Children.Add(said);
                card.Children.Add(Line(Build.SideLabel("Width"), width, Build.SideLabel("Height"), height, unit));
            }
            if (scanner.SaidBrightness is { } saidBrightness)
            {
                brightness = LevelBox(saidBrightness, scanner.Brightness);
            }
            if (scanner.SaidContrast is { } saidContrast)
            {
                contrast = LevelBox(saidContrast, scanner.Contrast);
            }
            if (brightness is not null || contrast is not null)
            {
                var line = Line();
                if (brightness is not null)
                {
                    line.Children.AddRange([Build.SideLabel("Brightness"), brightness]);
                }
                if (contrast is not null)
                {
                    line.Children.AddRange([Build.SideLabel("Contrast"), contrast]);
                }
                card.Children.Add(line);
            }
            // Added even when every box is null, so Scanners.Count counts scanners, not cards with
            // boxes.
            Scanners.Add(new Boxes(scanner, said, width, height, unit, brightness, contrast));
            stack.Children.Add(card);
        }
        if (Scanners.Count == 0)
        {
            stack.Children.Add(Build.SideLabel("Each scanner is listed here once ScanApp has opened it."));
        }
        Content = Build.Card(stack);
    }

    // Brightness and contrast share a line, whether or not either scanner reports a
    // glass.
    private static StackPanel Line(params Control[] children)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        line.Children.AddRange(children);
        return line;
    }

    // A box for a level, empty for the scanner's own, with the level's range as its hint.
    private static TextBox LevelBox(ScannerLevel level, int? value) =>
        new TextBox { Width = 80, Text = value?.ToString(CultureInfo.CurrentCulture) ?? "", PlaceholderText = level.Min + " to " + level.Max };

    // Whoever set the calibration is still on the page while Measure in changes, so a
    // box keeps its millimetres and shows them in the new unit.
    public bool Inches
        {
            set
            {
            if (value == _inches)
                {
                return;
                }
            // Every box is read before _inches flips, because Typed converts with the current
            // unit. Read after the flip, "8.5" meant as inches would be taken as 8.5 mm instead of
            // 215.9 mm.
            var mm = Scanners.Select(b => (Typed(b.Width?.Text), Typed(b.Height?.Text))).ToList();
            _inches = value;
            for (var i = 0; i < Scanners.Count; i++)
                {
                var box = Scanners[i];
                var (width, height) = mm[i];
                if (box.Width is not null && box.Height is not null)
                    {
                    // A box that does not parse (null) is left as typed, so Check still refuses
                    // it. An empty box reads as 0 and stays empty.
                    if (width is { } w)
                        {
                        box.Width.Text = w > 0 ? Shown(w) : "";
                        }
                    if (height is { } h)
                        {
                        box.Height.Text = h > 0 ? Shown(h) : "";
                        }
                    box.Width.PlaceholderText = Shown(box.Scanner.SaidWidth);
                    box.Height.PlaceholderText = Shown(box.Scanner.SaidHeight);
                    // Unit and Said are never null here, because the constructor creates them
                    // together with Width and Height.
                    box.Unit!.Text = Unit;
                    box.Said!.Text = Said(box.Scanner);
                    }
                }
            }
        }

    // Empty is for the scanner's own; anything else is a width and a height each a
    // number above zero, and not larger than the scanner says it is.
    public (string Title, string Message)? Check()
    {
        // Stops at the first problem, so the message names one scanner only.
        foreach (var box in Scanners)
            {
            var scanner = box.Scanner;
            var which = "The settings of " + scanner.Name + " are not saved";
            // An empty box reads as 0 and passes, which Keep stores as the scanner's own.
            if (box.Width is not null && Size(box) is null)
                {
                return (which, "Width and Height are each a number no larger than the scanner " +
                               "says, " + Shown(scanner.SaidWidth) + " × " + Shown(scanner.SaidHeight) +
                               " " + Unit + ", or empty for the scanner's own.");
                }
            if (box.Brightness is { } brightness && !TryLevel(brightness, scanner.SaidBrightness, out _))
                {
                return (which, LevelSaid("Brightness", scanner.SaidBrightness));
                }
            if (box.Contrast is { } contrast && !TryLevel(contrast, scanner.SaidContrast, out _))
                {
                return (which, LevelSaid("Contrast", scanner.SaidContrast));
                }
            }
        return null;
    }

    private static string LevelSaid(string what, ScannerLevel level) =>
        what + " is a whole number from " + level.Min + " to " + level.Max + ", or empty for " +
        "the scanner's own.";

    // Empty falls back to the scanner's own, and a calibration too large for the
    // scanner is clamped to it, so the setting is never read as something it can't
    // be.
    public void Keep()
    {
        // Assumes Check has passed. A box that fails anyway leaves that setting as it was, while
        // an empty level box stores null for the scanner's own.
        foreach (var box in Scanners)
            {
            var scanner = box.Scanner;
            if (box.Width is not null && Size(box) is { } size)
                {
                scanner.Width = size.Width;
                scanner.Height = size.Height;
                }
            if (box.Brightness is { } brightness && TryLevel(brightness, scanner.SaidBrightness, out var brightnessLevel))
                {
                scanner.Brightness = brightnessLevel;
                }
            if (box.Contrast is { } contrast && TryLevel(contrast, scanner.SaidContrast, out var contrastLevel))
                {
                scanner.Contrast = contrastLevel;
                }
            }
    }

    // A little more than the scanner says it is is read as rounding and clamped to it;
    // anything larger is refused.
    private (double Width, double Height)? Size(Boxes boxes)
    {
        var scanner = boxes.Scanner;
        // Half the last digit shown, in millimetres, so what was rounded up for the
        // box is never refused.
        var margin = _inches ? 0.13 : 0.05;
        if (Typed(boxes.Width!.Text) is not { } width || Typed(boxes.Height!.Text) is not { } height ||
            width > scanner.SaidWidth + margin || height > scanner.SaidHeight + margin)
            {
            return null;
            }
        // Clamping keeps the stored size at or below what the scanner reports.
        return (Math.Min(width, scanner.SaidWidth), Math.Min(height, scanner.SaidHeight));
    }

    // Empty is the scanner's own; a number outside the level is refused.
    private static bool TryLevel(TextBox box, ScannerLevel level, out int? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(box.Text))
            {
            return true;
            }
        var text = box.Text.Trim();
        // The current culture is tried first, then the invariant one.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var number) &&
            !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
            return false;
            }
        // Set even when out of range; callers use it only when this returns true.
        value = number;
        // Both ends of the range are allowed.
        return number >= level.Min && number <= level.Max;
    }

    private string Unit => _inches ? "in" : "mm";

    private string Said(ScannerSettings scanner) =>
        "The glass, as the scanner says: " + Shown(scanner.SaidWidth) + " × " + Shown(scanner.SaidHeight) + " " + Unit;

    private string Shown(double mm) =>
        _inches
            ? (mm / 25.4).ToString("0.##", CultureInfo.CurrentCulture)
            : mm.ToString("0.#", CultureInfo.CurrentCulture);

    // Empty is the scanner's own; a number is read as the unit it is measured in.
    private double? Typed(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            {
            return 0;
            }
        // The invariant fallback lets a dot decimal such as "1.5" read in a comma-decimal culture.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var number) &&
            !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
            return null;
            }
        // !(number > 0) also refuses NaN. Zero and negatives are refused, unlike empty, which is
        // 0. The result is always in millimetres.
        return !(number > 0) ? null : number * (_inches ? 25.4 : 1);
    }

    internal sealed record Boxes(
        ScannerSettings Scanner, TextBlock? Said, TextBox? Width, TextBox? Height, TextBlock? Unit,
        TextBox? Brightness, TextBox? Contrast);

    internal readonly List<Boxes> Scanners;
    private bool _inches;
}
