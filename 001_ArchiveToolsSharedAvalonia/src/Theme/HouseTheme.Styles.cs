/*
 * Builds the application's style set by merging palette and token resource dictionaries, adding a
 * Fluent theme with light and dark accent colors, then adding styles keyed by control type and
 * style class. Most colors are looked up by resource key at runtime.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Utilities;
using Avalonia.VisualTree;
using Path = Avalonia.Controls.Shapes.Path;

namespace ArchiveTools.Shared.Theme;

/// <summary>
/// Application-wide styles layered over the Fluent theme.
/// </summary>
public partial class HouseTheme : Styles
{
    /// <summary>
    /// Resolves the key through the merged dictionaries when the style applies, and updates if the
    /// resource changes.
    /// </summary>
    private static Setter Dynamic(AvaloniaProperty property, string key) =>
        new(property, new DynamicResourceExtension(key));

    private static Setter Hand() =>
        new(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand));

    /// <summary>
    /// Order matters: a later style that sets the same property as an earlier one takes precedence.
    /// </summary>
    private void InitializeComponent()
    {
        Resources = new ResourceDictionary
        {
            MergedDictionaries =
            {
                CreatePaletteResources(),
                CreateTokenResources(),
            },
        };

        Add(new FluentTheme
        {
            Palettes =
            {
                {
                    ThemeVariant.Light,
                    new ColorPaletteResources
                    {
                        Accent = Color.FromUInt32(0xFF005A9E),
                        RegionColor = Color.FromUInt32(0xFFF3F3F3),
                    }
                },
                {
                    ThemeVariant.Dark,
                    new ColorPaletteResources
                    {
                        Accent = Color.FromUInt32(0xFF0A64AD),
                        RegionColor = Color.FromUInt32(0xFF202020),
                    }
                },
            },
        });

        // Window defaults
        Add(new Style(x => x.OfType<Window>())
        {
            Setters =
            {
                Dynamic(TemplatedControl.BackgroundProperty, "BackgroundBrush"),
                Dynamic(TemplatedControl.ForegroundProperty, "TextPrimaryBrush"),
                Dynamic(TemplatedControl.FontFamilyProperty, "UiFont"),
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
            },
        });

        // Action buttons
        Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("primary"),
            x.OfType<Button>().Class("secondary"),
            x.OfType<Button>().Class("danger")))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6)),
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
                new Setter(Layoutable.MinWidthProperty, 80.0),
                Hand(),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(BuildActionButtonTemplate)),
            },
        });

        Add(new Style(x => x.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                Dynamic(TemplatedControl.BackgroundProperty, "AccentBrush"),
                Dynamic(TemplatedControl.ForegroundProperty, "TextOnAccentBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            },
        });

        Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pointerover").Template().OfType<Border>().Name("b"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "AccentHoverBrush"),
            },
        });

        Add(new Style(x => x.OfType<Button>().Class("danger"))
        {
            Setters =
            {
                Dynamic(TemplatedControl.BackgroundProperty, "DangerFillBrush"),
                Dynamic(TemplatedControl.ForegroundProperty, "TextOnAccentBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            },
        });

        Add(new Style(x => x.OfType<Button>().Class("danger").Class(":pointerover").Template().OfType<Border>().Name("b"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "DangerHoverBrush"),
            },
        });

        Add(new Style(x => x.OfType<Button>().Class("secondary"))
        {
            Setters =
            {
                Dynamic(TemplatedControl.BackgroundProperty, "SurfaceBrush"),
                Dynamic(TemplatedControl.ForegroundProperty, "TextPrimaryBrush"),
                Dynamic(TemplatedControl.BorderBrushProperty, "BorderBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            },
        });

        Add(new Style(x => x.OfType<Button>().Class("secondary").Class(":pointerover").Template().OfType<Border>().Name("b"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "SecondaryHoverBrush"),
            },
        });

        Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("primary").Class(":disabled"),
            x.OfType<Button>().Class("secondary").Class(":disabled"),
            x.OfType<Button>().Class("danger").Class(":disabled")))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.5),
            },
        });

        // Ribbon
        Add(new Style(x => x.OfType<Border>().Class("ribbonBand"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "SurfaceBrush"),
                Dynamic(Border.BorderBrushProperty, "CardBorderBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                new Setter(Decorator.PaddingProperty, new Thickness(6)),
                new Setter(DockPanel.DockProperty, Dock.Top),
            },
        });

        Add(new Style(x => x.OfType<Border>().Class("ribbonGroup"))
        {
            Setters =
            {
                Dynamic(Border.BorderBrushProperty, "CardBorderBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 1, 0)),
                new Setter(Decorator.PaddingProperty, new Thickness(8, 2)),
            },
        });

        Add(new Style(x => x.OfType<TextBlock>().Class("ribbonCap"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.0),
                Dynamic(TextBlock.ForegroundProperty, "MutedTextBrush"),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 4, 0, 0)),
            },
        });

        Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("ribbonBtn"),
            x.OfType<ToggleButton>().Class("ribbonTool"),
            x.OfType<RadioButton>().Class("ribbonPage")))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(Layoutable.MarginProperty, new Thickness(2, 0)),
                new Setter(Layoutable.MinWidthProperty, 68.0),
                new Setter(Layoutable.MinHeightProperty, 70.0),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                Hand(),
                Dynamic(TemplatedControl.ForegroundProperty, "TextPrimaryBrush"),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(BuildRibbonButtonTemplate)),
            },
        });

        Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("ribbonBtn").Class(":pointerover").Template().OfType<Border>().Name("b"),
            x.OfType<ToggleButton>().Class("ribbonTool").Class(":pointerover").Template().OfType<Border>().Name("b"),
            x.OfType<RadioButton>().Class("ribbonPage").Class(":pointerover").Template().OfType<Border>().Name("b")))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "RowHoverBrush"),
                Dynamic(Border.BorderBrushProperty, "HoverBorderBrush"),
            },
        });

        Add(new Style(x => Selectors.Or(
            x.OfType<ToggleButton>().Class("ribbonTool").Class(":checked").Template().OfType<Border>().Name("b"),
            x.OfType<RadioButton>().Class("ribbonPage").Class(":checked").Template().OfType<Border>().Name("b")))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "RowHoverBrush"),
                Dynamic(Border.BorderBrushProperty, "AccentForegroundBrush"),
            },
        });

        Add(new Style(x => Selectors.Or(
            x.OfType<ToggleButton>().Class("ribbonTool").Class(":checked").Template().OfType<ContentPresenter>().Name("t"),
            x.OfType<RadioButton>().Class("ribbonPage").Class(":checked").Template().OfType<ContentPresenter>().Name("t")))
        {
            Setters =
            {
                Dynamic(ContentPresenter.ForegroundProperty, "AccentForegroundBrush"),
                new Setter(ContentPresenter.FontWeightProperty, FontWeight.SemiBold),
            },
        });

        Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("ribbonBtn").Class(":disabled"),
            x.OfType<ToggleButton>().Class("ribbonTool").Class(":disabled"),
            x.OfType<RadioButton>().Class("ribbonPage").Class(":disabled")))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.45),
            },
        });

        // Hamburger
        Add(new Style(x => x.OfType<Button>().Class("hamburger"))
        {
            Setters =
            {
                Hand(),
                new Setter(TemplatedControl.FontSizeProperty, 17.0),
                Dynamic(TemplatedControl.ForegroundProperty, "AccentForegroundBrush"),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(BuildHamburgerTemplate)),
            },
        });

        Add(new Style(x => x.OfType<Button>().Class("hamburger").Class(":pointerover").Template().OfType<Border>().Name("b"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "RowHoverBrush"),
            },
        });

        // Ribbon tabs
        Add(new Style(x => x.OfType<RadioButton>().Class("ribbonTab"))
        {
            Setters =
            {
                Hand(),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(BuildRibbonTabTemplate)),
            },
        });

        Add(new Style(x => x.OfType<RadioButton>().Class("ribbonTab").Class(":pointerover").Template().OfType<ContentPresenter>().Name("t"))
        {
            Setters =
            {
                Dynamic(ContentPresenter.ForegroundProperty, "AccentForegroundBrush"),
            },
        });

        Add(new Style(x => x.OfType<RadioButton>().Class("ribbonTab").Class(":checked").Template().OfType<Border>().Name("bd"))
        {
            Setters =
            {
                Dynamic(Border.BorderBrushProperty, "AccentForegroundBrush"),
            },
        });

        Add(new Style(x => x.OfType<RadioButton>().Class("ribbonTab").Class(":checked").Template().OfType<ContentPresenter>().Name("t"))
        {
            Setters =
            {
                Dynamic(ContentPresenter.ForegroundProperty, "AccentForegroundBrush"),
                new Setter(ContentPresenter.FontWeightProperty, FontWeight.SemiBold),
            },
        });

        // Sub-navigation tabs
        Add(new Style(x => x.OfType<RadioButton>().Class("subNavTab"))
        {
            Setters =
            {
                Hand(),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 0)),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(BuildSubNavTabTemplate)),
            },
        });

        Add(new Style(x => x.OfType<RadioButton>().Class("subNavTab").Class(":pointerover").Template().OfType<Border>().Name("bd"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "RowHoverBrush"),
            },
        });

        Add(new Style(x => x.OfType<RadioButton>().Class("subNavTab").Class(":checked").Template().OfType<Border>().Name("bd"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "AccentBrush"),
                Dynamic(Border.BorderBrushProperty, "AccentBrush"),
            },
        });

        Add(new Style(x => x.OfType<RadioButton>().Class("subNavTab").Class(":checked").Template().OfType<ContentPresenter>().Name("t"))
        {
            Setters =
            {
                Dynamic(ContentPresenter.ForegroundProperty, "TextOnAccentBrush"),
                new Setter(ContentPresenter.FontWeightProperty, FontWeight.SemiBold),
            },
        });

        // Chips
        Add(new Style(x => Selectors.Or(
            x.OfType<ToggleButton>().Class("chip"),
            x.OfType<RadioButton>().Class("chip")))
        {
            Setters =
            {
                Hand(),
                new Setter(Layoutable.MinWidthProperty, 42.0),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, 4)),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(BuildChipTemplate)),
            },
        });

        Add(new Style(x => Selectors.Or(
            x.OfType<ToggleButton>().Class("chip").Class(":pointerover").Template().OfType<Border>().Name("bd"),
            x.OfType<RadioButton>().Class("chip").Class(":pointerover").Template().OfType<Border>().Name("bd")))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "RowHoverBrush"),
            },
        });

        Add(new Style(x => Selectors.Or(
            x.OfType<ToggleButton>().Class("chip").Class(":checked").Template().OfType<Border>().Name("bd"),
            x.OfType<RadioButton>().Class("chip").Class(":checked").Template().OfType<Border>().Name("bd")))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "AccentBrush"),
                Dynamic(Border.BorderBrushProperty, "AccentBrush"),
            },
        });

        Add(new Style(x => Selectors.Or(
            x.OfType<ToggleButton>().Class("chip").Class(":checked").Template().OfType<ContentPresenter>().Name("t"),
            x.OfType<RadioButton>().Class("chip").Class(":checked").Template().OfType<ContentPresenter>().Name("t")))
        {
            Setters =
            {
                Dynamic(ContentPresenter.ForegroundProperty, "TextOnAccentBrush"),
                new Setter(ContentPresenter.FontWeightProperty, FontWeight.SemiBold),
            },
        });

        // Cards and text roles
        Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "SurfaceBrush"),
                Dynamic(Border.BorderBrushProperty, "CardBorderBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(16)),
            },
        });

        Add(new Style(x => x.OfType<TextBlock>().Class("pageHeader"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 20.0),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Dynamic(TextBlock.ForegroundProperty, "TextPrimaryBrush"),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 16)),
            },
        });

        Add(new Style(x => x.OfType<TextBlock>().Class("fieldLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12.0),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Dynamic(TextBlock.ForegroundProperty, "TextSecondaryBrush"),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 8, 0, 3)),
            },
        });

        Add(new Style(x => x.OfType<TextBlock>().Class("muted"))
        {
            Setters =
            {
                Dynamic(TextBlock.ForegroundProperty, "MutedTextBrush"),
            },
        });

        // Toggle switches
        Add(new Style(x => x.OfType<CheckBox>().Class("switch"))
        {
            Setters =
            {
                Hand(),
                Dynamic(TemplatedControl.ForegroundProperty, "TextPrimaryBrush"),
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(BuildSwitchTemplate)),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Class("switch").Class(":pointerover").Template().OfType<Border>().Name("Track"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "RowHoverBrush"),
                Dynamic(Border.BorderBrushProperty, "AccentHoverBrush"),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Class("switch").Class(":checked").Template().OfType<Border>().Name("Track"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "AccentBrush"),
                Dynamic(Border.BorderBrushProperty, "AccentBrush"),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Class("switch").Class(":checked").Template().OfType<Border>().Name("Knob"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "TextOnAccentBrush"),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, 0)),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Class("switch").Class(":checked").Class(":pointerover").Template().OfType<Border>().Name("Track"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "AccentHoverBrush"),
                Dynamic(Border.BorderBrushProperty, "AccentHoverBrush"),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Class("switch").Class(":focus-visible").Template().OfType<Border>().Name("Focus"))
        {
            Setters =
            {
                Dynamic(Border.BorderBrushProperty, "AccentDarkBrush"),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Class("switch").Class(":disabled"))
        {
            Setters =
            {
                Dynamic(TemplatedControl.ForegroundProperty, "MutedTextBrush"),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow)),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Class("switch").Class(":disabled").Template().OfType<Border>().Name("Track"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "BackgroundBrush"),
                Dynamic(Border.BorderBrushProperty, "BorderBrush"),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Class("switch").Class(":disabled").Template().OfType<Border>().Name("Knob"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "BorderBrush"),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Class("switch").Class(":disabled").Class(":checked").Template().OfType<Border>().Name("Track"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "SwitchDisabledOnBrush"),
                Dynamic(Border.BorderBrushProperty, "SwitchDisabledOnBrush"),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Class("switch").Class(":disabled").Class(":checked").Template().OfType<Border>().Name("Knob"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "SwitchDisabledKnobBrush"),
            },
        });

        // Plain check boxes
        Add(new Style(x => x.OfType<CheckBox>().Not(y => y.Class("switch")))
        {
            Setters =
            {
                Dynamic(TemplatedControl.ForegroundProperty, "TextPrimaryBrush"),
                Dynamic(TemplatedControl.BackgroundProperty, "SurfaceBrush"),
                Dynamic(TemplatedControl.BorderBrushProperty, "BorderBrush"),
                new Setter(Layoutable.MinHeightProperty, 0.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(BuildCheckBoxTemplate)),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Not(y => y.Class("switch")).Class(":pointerover").Template().OfType<Border>().Name("box"))
        {
            Setters =
            {
                Dynamic(Border.BorderBrushProperty, "AccentForegroundBrush"),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Not(y => y.Class("switch")).Class(":pressed").Template().OfType<Border>().Name("box"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "ControlPressedBrush"),
            },
        });

        Add(new Style(x => Selectors.Or(
            x.OfType<CheckBox>().Not(y => y.Class("switch")).Class(":checked").Template().OfType<Border>().Name("box"),
            x.OfType<CheckBox>().Not(y => y.Class("switch")).Class(":indeterminate").Template().OfType<Border>().Name("box")))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "AccentBrush"),
                Dynamic(Border.BorderBrushProperty, "AccentForegroundBrush"),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Not(y => y.Class("switch")).Class(":checked").Template().OfType<Path>().Name("tick"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, true),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Not(y => y.Class("switch")).Class(":indeterminate").Template().OfType<Rectangle>().Name("dash"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, true),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Not(y => y.Class("switch")).Class(":disabled"))
        {
            Setters =
            {
                Dynamic(TemplatedControl.ForegroundProperty, "DisabledTextBrush"),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Not(y => y.Class("switch")).Class(":disabled").Template().OfType<Border>().Name("box"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "DisabledFillBrush"),
                Dynamic(Border.BorderBrushProperty, "DisabledBorderBrush"),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Not(y => y.Class("switch")).Class(":disabled").Template().OfType<Path>().Name("tick"))
        {
            Setters =
            {
                Dynamic(Shape.StrokeProperty, "DisabledTextBrush"),
            },
        });

        Add(new Style(x => x.OfType<CheckBox>().Not(y => y.Class("switch")).Class(":disabled").Template().OfType<Rectangle>().Name("dash"))
        {
            Setters =
            {
                Dynamic(Shape.FillProperty, "DisabledTextBrush"),
            },
        });

        // Inputs
        Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 30.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 4)),
                new Setter(TemplatedControl.FontSizeProperty, 13.0),
                Dynamic(TemplatedControl.BorderBrushProperty, "BorderBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(2)),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });

        Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 30.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3)),
                new Setter(TemplatedControl.FontSizeProperty, 13.0),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(2)),
                new Setter(ComboBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });

        Add(new Style(x => x.OfType<TextBox>().Class("bare").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, 0.0),
            },
        });

        Add(new Style(x => Selectors.Or(
            x.OfType<TextBox>().Class("bare").Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"),
            x.OfType<TextBox>().Class("bare").Class(":focus").Template().OfType<Border>().Name("PART_BorderElement")))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.BorderThicknessProperty, new Thickness(0)),
            },
        });

        Add(new Style(x => x.OfType<RepeatButton>().Class("spinArrow"))
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(BuildSpinArrowTemplate)),
            },
        });

        Add(new Style(x => x.OfType<RepeatButton>().Class("spinArrow").Class(":pointerover").Template().OfType<Border>().Name("Face"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "RowHoverBrush"),
            },
        });

        // Menus
        Add(new Style(x => x.OfType<MenuItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5)),
            },
        });
    }
}
