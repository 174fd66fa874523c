using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace ArchiveTools.Shared.Theme;

public partial class HouseTheme
{
    // Each brush the windows name, light and dark.
    private static readonly (string Key, uint Light, uint Dark)[] PaletteBrushes =
    [
        ("AccentBrush", 0xFF005A9E, 0xFF0A64AD),
        ("AccentDarkBrush", 0xFF004578, 0xFF99D6FF),
        ("AccentForegroundBrush", 0xFF005A9E, 0xFF60CDFF),
        ("AccentHoverBrush", 0xFF106EBE, 0xFF1C74BD),
        ("BackgroundBrush", 0xFFF3F3F3, 0xFF202020),
        ("BorderBrush", 0xFFC8C8C8, 0xFF505050),
        ("CardBorderBrush", 0xFFE0E0E0, 0xFF3A3A3A),
        ("ChipBorderBrush", 0xFFC8C8C8, 0xFF505050),
        ("ChipTextBrush", 0xFF005A9E, 0xFF60CDFF),
        ("ControlPressedBrush", 0xFFE0E0E0, 0xFF3A3A3A),
        ("DangerBrush", 0xFFC42B1C, 0xFFFF99A4),
        ("DangerFillBrush", 0xFFC42B1C, 0xFFC42B1C),
        ("DangerHoverBrush", 0xFFA52316, 0xFFD83B2A),
        ("DisabledBorderBrush", 0xFFD0D0D0, 0xFF444444),
        ("DisabledFillBrush", 0xFFF0F0F0, 0xFF2A2A2A),
        ("DisabledTextBrush", 0xFFA0A0A0, 0xFF777777),
        ("ErrorBrush", 0xFFC42B1C, 0xFFFF99A4),
        ("HoverBorderBrush", 0xFFC8C8C8, 0xFF5A5A5A),
        ("MutedTextBrush", 0xFF6B6B6B, 0xFFA0A0A0),
        ("RowHoverBrush", 0xFFE8F0FA, 0xFF2F3B48),
        ("SecondaryHoverBrush", 0xFFEAEAEA, 0xFF3A3A3A),
        ("SurfaceBrush", 0xFFFFFFFF, 0xFF2B2B2B),
        ("SwitchDisabledKnobBrush", 0xFFF0F0F0, 0xFF5A5A5A),
        ("SwitchDisabledOnBrush", 0xFFA8C4E0, 0xFF35506B),
        ("TextOnAccentBrush", 0xFFFFFFFF, 0xFFFFFFFF),
        ("TextPrimaryBrush", 0xFF1B1B1B, 0xFFF0F0F0),
        ("TextSecondaryBrush", 0xFF444444, 0xFFC8C8C8),
        ("WarningBrush", 0xFF9D5D00, 0xFFFCE100),
    ];

    // The ribbon's icons. Missing art: each is a blank placeholder, so every button shows its text.
    private static readonly string[] Icons =
    [
        "icAlbum", "icBox", "icCrop", "icCropFrame", "icFolder", "icLayers", "icLevel", "icRestore", "icRuler",
        "icSave", "icScanner", "icSearch", "icTrash", "icTurn180", "icTurnLeft", "icTurnRight", "icUnprocessed",
    ];

    private static ResourceDictionary CreatePaletteResources()
    {
        ResourceDictionary Variant(Func<(string Key, uint Light, uint Dark), uint> colour)
        {
            var brushes = new ResourceDictionary();
            foreach (var brush in PaletteBrushes) brushes[brush.Key] = new SolidColorBrush(Color.FromUInt32(colour(brush)));
            return brushes;
        }

        return new ResourceDictionary
        {
            ThemeDictionaries =
            {
                [ThemeVariant.Light] = Variant(b => b.Light),
                [ThemeVariant.Dark] = Variant(b => b.Dark),
            },
        };
    }

    private static ResourceDictionary CreateTokenResources()
    {
        var tokens = new ResourceDictionary { ["UiFont"] = FontFamily.Default };
        foreach (var icon in Icons) tokens[icon] = new RectangleGeometry();
        return tokens;
    }

    // A template part's own value, at the template's priority, so that the styles' triggers (:pointerover, :checked…) change it.
    private static T Given<T>(T control, AvaloniaProperty property, object? value) where T : Control
    {
        control.SetValue(property, value, BindingPriority.Template);
        return control;
    }

    private static T Given<T>(T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key), BindingPriority.Template);
        return control;
    }

    private static T Bound<T>(T control, AvaloniaProperty property, AvaloniaProperty source) where T : Control
    {
        control[!property] = new TemplateBinding(source);
        return control;
    }

    private static ContentPresenter Presenter(string? name = null)
    {
        var presenter = new ContentPresenter { Name = name };
        Bound(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
        Bound(presenter, ContentPresenter.ContentTemplateProperty, ContentControl.ContentTemplateProperty);
        return presenter;
    }

    private static Border Named(Border border, string name, INameScope scope)
    {
        border.Name = name;
        scope.Register(name, border);
        return border;
    }

    // A button of the primary, secondary or danger look: its face, and its content in the middle.
    private static Control BuildActionButtonTemplate(TemplatedControl control, INameScope scope)
    {
        var content = Presenter();
        Bound(content, ContentPresenter.HorizontalContentAlignmentProperty, ContentControl.HorizontalContentAlignmentProperty);
        Bound(content, ContentPresenter.VerticalContentAlignmentProperty, ContentControl.VerticalContentAlignmentProperty);
        var face = Named(new Border { CornerRadius = new CornerRadius(4), Child = content }, "b", scope);
        Bound(face, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
        Bound(face, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
        Bound(face, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
        Bound(face, Border.PaddingProperty, TemplatedControl.PaddingProperty);
        return face;
    }

    // A ribbon button: its icon, bound to Tag, above its text.
    private static Control BuildRibbonButtonTemplate(TemplatedControl control, INameScope scope)
    {
        var icon = new Path
        {
            StrokeThickness = 1.4,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 22,
            Height = 20,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4),
        };
        icon[!Shape.StrokeProperty] = new DynamicResourceExtension("AccentForegroundBrush");
        Bound(icon, Path.DataProperty, Control.TagProperty);
        // An icon with nothing in it, as the placeholders are, is not drawn.
        icon[!Visual.IsVisibleProperty] = new TemplateBinding(Control.TagProperty)
        {
            Converter = new Avalonia.Data.Converters.FuncValueConverter<object?, bool>(g => g is Geometry { Bounds: { Width: > 0 } or { Height: > 0 } }),
        };
        var text = Presenter("t");
        text.FontSize = 11.5;
        text.TextWrapping = TextWrapping.Wrap;
        text.MaxWidth = 80;
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.HorizontalContentAlignment = HorizontalAlignment.Center;
        scope.Register("t", text);
        var face = Named(new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6),
            Child = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Children = { icon, text } },
        }, "b", scope);
        Bound(face, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
        Bound(face, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
        Bound(face, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
        return face;
    }

    // The ☰ button: its glyph on a face that lights under the pointer.
    private static Control BuildHamburgerTemplate(TemplatedControl control, INameScope scope)
    {
        var glyph = Presenter();
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        return Given(Named(new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 4), Child = glyph }, "b", scope),
            Border.BackgroundProperty, Brushes.Transparent);
    }

    // A tab of the ribbon: its text over a rule that the checked tab colours.
    private static Control BuildRibbonTabTemplate(TemplatedControl control, INameScope scope)
    {
        var text = Presenter("t");
        scope.Register("t", text);
        var tab = Named(new Border { BorderThickness = new Thickness(0, 0, 0, 2), Padding = new Thickness(12, 6), Child = text }, "bd", scope);
        return Given(Given(tab, Border.BackgroundProperty, Brushes.Transparent), Border.BorderBrushProperty, Brushes.Transparent);
    }

    // A tab of a settings page's navigation: a rounded face that the checked tab fills.
    private static Control BuildSubNavTabTemplate(TemplatedControl control, INameScope scope)
        => Pill(scope, new Thickness(12, 5), HorizontalAlignment.Left);

    // A chip: a small pill that the checked chip fills.
    private static Control BuildChipTemplate(TemplatedControl control, INameScope scope)
        => Pill(scope, new Thickness(10, 4), HorizontalAlignment.Center);

    private static Control Pill(INameScope scope, Thickness padding, HorizontalAlignment alignment)
    {
        var text = Presenter("t");
        text.HorizontalContentAlignment = alignment;
        scope.Register("t", text);
        var face = Named(new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = padding, Child = text }, "bd", scope);
        return Given(Given(face, Border.BackgroundProperty, Brushes.Transparent), Border.BorderBrushProperty, "ChipBorderBrush");
    }

    // A switch: a track with its knob, which the checked switch moves to the right, and its text beside it.
    private static Control BuildSwitchTemplate(TemplatedControl control, INameScope scope)
    {
        var knob = Named(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), VerticalAlignment = VerticalAlignment.Center },
            "Knob", scope);
        Given(Given(Given(knob, Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left), Layoutable.MarginProperty, new Thickness(4, 0, 0, 0)),
            Border.BackgroundProperty, "MutedTextBrush");
        var track = Named(new Border
        {
            Width = 40,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Child = knob,
        }, "Track", scope);
        Given(Given(track, Border.BackgroundProperty, "SurfaceBrush"), Border.BorderBrushProperty, "BorderBrush");
        var focus = Named(new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = track,
        }, "Focus", scope);
        Given(focus, Border.BorderBrushProperty, Brushes.Transparent);
        return Beside(focus, 8);
    }

    // A switch's or a check box's mark with the control's content beside it, the gap between them.
    private static StackPanel Beside(Control mark, double gap)
    {
        var text = Presenter();
        text.Margin = new Thickness(gap, 0, 0, 0);
        text.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel { Orientation = Orientation.Horizontal, Background = Brushes.Transparent, Children = { mark, text } };
    }

    // A plain check box: its box, with a tick when checked and a dash when neither, and its text beside it.
    private static Control BuildCheckBoxTemplate(TemplatedControl control, INameScope scope)
    {
        var tick = new Path
        {
            Name = "tick",
            Data = Geometry.Parse("M 2,7 L 5.5,10.5 L 12,3"),
            StrokeThickness = 2,
        };
        Given(Given(tick, Visual.IsVisibleProperty, false), Shape.StrokeProperty, "TextOnAccentBrush");
        scope.Register("tick", tick);
        var dash = Given(Given(new Rectangle { Name = "dash", Width = 8, Height = 2 }, Visual.IsVisibleProperty, false), Shape.FillProperty, "TextOnAccentBrush");
        scope.Register("dash", dash);
        var box = Named(new Border
        {
            Width = 16,
            Height = 16,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Panel { Children = { tick, dash } },
        }, "box", scope);
        Bound(box, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
        Bound(box, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
        return Beside(box, 6);
    }

    // An arrow of a spin box: its glyph on a face that lights under the pointer.
    private static Control BuildSpinArrowTemplate(TemplatedControl control, INameScope scope)
    {
        var glyph = Presenter();
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        glyph.FontSize = 8;
        return Given(Named(new Border { Padding = new Thickness(4, 0), Child = glyph }, "Face", scope), Border.BackgroundProperty, Brushes.Transparent);
    }
}
