using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;

namespace ArchiveTools.Shared.Views;

// "?" circle whose hover tooltip explains a label; a click copies Copy.
public sealed class HintMark : Border
{
    public static readonly StyledProperty<string> TextProperty
        = AvaloniaProperty.Register<HintMark, string>(nameof(Text), "");

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string? Copy { get; set; }

    public event EventHandler? Copied;

    static HintMark()
    {
        TextProperty.Changed.AddClassHandler<HintMark>((mark, _) => mark.Update());
    }

    public HintMark()
    {
        Width = 15;
        Height = 15;
        CornerRadius = new CornerRadius(8);
        BorderThickness = new Thickness(1);
        Margin = new Thickness(6, 0, 6, 0);
        VerticalAlignment = VerticalAlignment.Center;
        Background = Brushes.Transparent; // a hit target, not a 15px dead spot
        Cursor = new Cursor(StandardCursorType.Hand); // hovering earns the hand

        Themed.Use(this, BorderBrushProperty, "MutedTextBrush");

        var glyph = new TextBlock
        {
            Text = "?",
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        Child = Themed.Use(glyph, TextBlock.ForegroundProperty, "MutedTextBrush");
        ToolTip.SetShowDelay(this, 200); // explanations follow labels; don't make anyone wait
        ToolTip.SetShowOnDisabled(this, true);
        Focusable = false; // never steal focus from the row it hints at
        PointerReleased += OnClick;
        Update();
    }

    void Update()
    {
        IsVisible = !string.IsNullOrEmpty(Text);

        ToolTip.SetTip(this, string.IsNullOrEmpty(Text)
            ? null
            : new TextBlock { Text = Text, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 });
    }

    async void OnClick(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left || string.IsNullOrEmpty(Copy)) return;

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

        if (clipboard is null) return;

        e.Handled = true;
        try { await clipboard.SetTextAsync(Copy); }
        catch (Exception) { return; }   // a busy clipboard took nothing, so no copy is told of
        Copied?.Invoke(this, EventArgs.Empty);
    }
}
