using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace ArchiveTools.Shared.Views;

// A number box. A bare text field's arrow keys move the caret, so this one answers the arrows
// itself: up and down step one, pageup and pagedown ten, and the mouse wheel steps while the
// box has the keyboard, so a scroll over the panel still scrolls it. Anything that is not a
// number when the arrows step or the box leaves focus goes back to the value.
public sealed class SpinBox : UserControl
{
    private readonly TextBox _text;
    private double _value;
    private bool _showing;

    public SpinBox()
    {
        _text = new TextBox { MinWidth = 40, HorizontalContentAlignment = HorizontalAlignment.Right };
        _text.Classes.Add("bare");
        // Tunnelling, so the arrows step before the text box takes them for its caret.
        _text.AddHandler(KeyDownEvent, OnKeys, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        _text.PointerWheelChanged += OnWheel;
        _text.GotFocus += OnGotFocus;
        _text.LostFocus += OnLostFocus;
        _text.TextChanged += OnTextChanged;
        var arrows = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { Arrow("M0,4 L4,0 L8,4 Z", StepUp), Arrow("M0,0 L4,4 L8,0 Z", StepDown) },
        };
        Grid.SetColumn(arrows, 1);
        Content = Themed.Use(new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { _text, arrows } },
        }, Border.BorderBrushProperty, "BorderBrush");
        Show();
    }

    public double Minimum { get; set; } = 0;
    public double Maximum { get; set; } = 100;
    public double SingleStep { get; set; } = 1;
    public int Decimals { get; set; }
    // Steps by doubling and halving: Clamp snaps an entry to the nearest power of two and
    // Next doubles or halves.
    public bool Doubling { get; set; }

    public double Value
    {
        get => _value;
        set
        {
            var shown = Clamp(value);
            // An edit still in progress keeps its own text, which Track (the change handler)
            // mirrors into the value once it is a number in range.
            if (_text.IsFocused && Math.Abs(shown - _value) < 1e-9)
            {
                return;
            }
            // Setting Value from code never raises ValueChanged; only Set and Track do.
            _value = shown;
            Show();
        }
    }

    internal string Text => _text.Text ?? "";

    public event EventHandler? ValueChanged;

    // Follows the box as it is typed: text that is not a number, or not in range, leaves the
    // value alone; only a number in range catches the value up. Text set by Show is skipped.
    private void Track()
    {
        if (_showing)
        {
            return;
        }
        // A comma is read as the decimal point, so text that Show wrote in a comma-decimal culture
        // reads back, e.g. "2,5" as 2.5.
        var incomplete = (_text.Text ?? "").Trim().Replace(',', '.');
        if (!double.TryParse(incomplete, NumberStyles.Float, CultureInfo.InvariantCulture, out var typed))
        {
            return;
        }
        if (typed < Minimum || typed > Maximum)
        {
            return;
        }
        // While doubling, only an exact power of two catches the value: 64 does, 65 waits until
        // Commit snaps it.
        if (Doubling && (typed <= 0 || Math.Abs(Math.Log2(typed) - Math.Round(Math.Log2(typed))) > 1e-9))
        {
            return;
        }
        var rounded = Math.Round(typed, Decimals);
        // Text that rounds to the held value raises nothing, e.g. "3.2" with Decimals 0 while the
        // value is 3.
        if (Math.Abs(rounded - _value) < 1e-9)
        {
            return;
        }
        _value = rounded;
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    // ARROW BUTTONS: a Path coloured TextPrimaryBrush so it reads on either theme.
    private static RepeatButton Arrow(string data, Action step)
    {
        var glyph = Themed.Use(new Path { Data = Geometry.Parse(data) },
            Shape.FillProperty, "TextPrimaryBrush");
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        // Not focusable, so a click keeps focus in the text: no LostFocus commit, and the wheel
        // still steps. It repeats after 400 ms, then every 60 ms.
        var button = new RepeatButton
        {
            Focusable = false,
            Delay = 400,
            Interval = 60,
            Cursor = new Cursor(StandardCursorType.Arrow),
            Content = glyph,
        };
        button.Classes.Add("spinArrow");
        button.Click += (_, _) => step();
        return button;
    }

    private double Clamp(double value)
    {
        if (Doubling && value > 0)
        {
            // Snaps to the nearest power of two in log scale, e.g. 100: log2 is about 6.64,
            // rounded to 7, giving 128.
            value = Math.Pow(2, Math.Round(Math.Log2(value)));
        }
        // a doubling box never rounds down to 0, which no doubling leaves
        return Math.Round(Math.Clamp(value, Doubling ? Math.Max(Minimum, Math.Pow(10, -Decimals)) : Minimum, Maximum), Decimals);
    }

    // One STEP is one doubling when Doubling: 128 -> 64, not 128 - SingleStep.
    private double Next(double from, int direction) =>
        Doubling ? from * Math.Pow(2, direction) : from + direction * SingleStep;

    private void Show()
    {
        // Setting Text raises TextChanged; the flag keeps Track from reading back the box's own
        // text.
        _showing = true;
        _text.Text = _value.ToString("F" + Decimals, CultureInfo.CurrentCulture);
        _showing = false;
    }

    private void Set(double value)
    {
        var shown = Clamp(value);
        // The event fires only when the clamped value moved, so pushing past Maximum while already
        // there says nothing.
        var changed = Math.Abs(shown - _value) > 1e-9;
        _value = shown;
        Show();
        if (changed)
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    // Internal, for the tests - the same entry points the arrows and wheel use.
    internal void Step(int direction)
    {
        // A disabled box ignores the arrow keys, the wheel and the arrow buttons.
        if (!IsEffectivelyEnabled)
        {
            return;
        }
        // An edit in progress is taken along - stepping by arrows reads as committing it too.
        Commit();
        // Steps from the committed value, so typing 70 and pressing Up gives 71, not the old value
        // plus one.
        Set(Next(_value, direction));
    }

    private void Commit()
    {
        if (double.TryParse((_text.Text ?? "").Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var typed))
        {
            Set(typed);
        }
        else
        {
            Show();
        }
    }

    private void OnKeys(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                Step(+1);
                e.Handled = true;
                break;
            case Key.Down:
                Step(-1);
                e.Handled = true;
                break;
            case Key.PageUp:
                // Ten steps from the held value; while doubling, the pages jump straight to the
                // ends, and Clamp raises a Minimum of 0 to 10^-Decimals.
                Set(Doubling ? Maximum : _value + 10 * SingleStep);
                e.Handled = true;
                break;
            case Key.PageDown:
                Set(Doubling ? Minimum : _value - 10 * SingleStep);
                e.Handled = true;
                break;
            case Key.Enter:
                Commit();
                e.Handled = true;
                break;
        }
    }

    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        if (!_text.IsKeyboardFocusWithin || e.Delta.Y == 0)
        {
            return; // The wheel scrolls the panel around it, like every other control there
        }
        Step(e.Delta.Y > 0 ? +1 : -1);
        e.Handled = true;
    }

    private void StepUp()
    {
        Step(+1);
    }

    private void StepDown()
    {
        Step(-1);
    }

    private void OnLostFocus(object? sender, FocusChangedEventArgs e)
    {
        Commit();
    }

    // Tabbing into the box selects its text, ready to be typed over.
    private void OnGotFocus(object? sender, FocusChangedEventArgs e)
    {
        // Only Tab selects; a click leaves the caret where it was clicked.
        if (e.NavigationMethod == NavigationMethod.Tab)
        {
            _text.SelectAll();
        }
    }

    private void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        Track();
    }
}
