using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using ArchiveTools.Shared.Views;

namespace ScanApp.Views
{
    /// <summary>
    /// Small factories for the one ribbon idiom every window here shares: the
    /// element tree is named once, and the style classes draw it.
    /// </summary>
    internal static class Build
    {
        /// <summary>
        /// Designate a control's set: <c>Look(new Button(), "ribbonBtn")</c>.
        /// The style class supplies everything the control needs except the parts
        /// that differ between uses (the glyph).
        /// </summary>
        public static T Look<T>(T control, string look) where T : Control
        {
            // Returns the same control, so a constructor can be wrapped inline.
            control.Classes.Add(look);
            return control;
        }

        /// <summary>Bands side by side; the end control, when there is one, stands at the top right.</summary>
        public static Border Ribbon(Control? end, params Control[] groups)
        {
            var left = new StackPanel { Orientation = Orientation.Horizontal };
            left.Children.AddRange(groups);

            // The bands' column takes all width left over, so the end control in the Auto column,
            // sized to its content, is pushed to the right edge.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.Children.Add(left);
            if (end is not null)
            {
                Grid.SetColumn(end, 1);
                // Top keeps the end control at its own height instead of stretching down the full
                // band.
                end.VerticalAlignment = VerticalAlignment.Top;
                row.Children.Add(end);
            }
            return Look(new Border { Child = row }, "ribbonBand");
        }

        /// <summary>
        /// One band: its buttons in a row with a caption beneath them. Several
        /// buttons side by side, because a ribbon band holds a row of them; each
        /// keeps its own size, a ribbon does not stretch them over the width.
        /// </summary>
        public static Border Group(string caption, params Control[] buttons)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.AddRange(buttons);
            // Both overloads end in the same band, so a row of buttons and a single control look
            // alike.
            return Group(caption, row);
        }

        /// <summary>
        /// One band: any control (a row of buttons, numeric up/downs) with its
        /// caption beneath it.
        ///
        /// The caption comes first in the tree and is docked at the bottom, so the
        /// content fills what is left above it.
        /// </summary>
        public static Border Group(string caption, Control content)
        {
            var cap = Look(new TextBlock { Text = caption, VerticalAlignment = VerticalAlignment.Bottom }, "ribbonCap");
            DockPanel.SetDock(cap, Dock.Bottom);
            // The content is the last child and fills what remains, so this dock only matters if
            // LastChildFill is turned off.
            DockPanel.SetDock(content, Dock.Top);

            var panel = new DockPanel();
            // The caption must be added before the content. DockPanel fills the leftover space
            // with its last child, so if the order were swapped, the caption would take the space
            // and the content would be squeezed.
            panel.Children.Add(cap);
            panel.Children.Add(content);
            return Look(new Border { Child = panel }, "ribbonGroup");
        }

        /// <summary>
        /// A ribbon button: icon above its text. One line in the window, so the
        /// tooltip is written where the button is told apart.
        /// </summary>
        public static Button RibbonButton(string text, string icon, string tip, EventHandler<Avalonia.Interactivity.RoutedEventArgs> click,
            bool focusable = true)
        {
            var b = Look(new Button { Content = text, Focusable = focusable }, "ribbonBtn");
            // The icon travels in Tag, which leaves Content free for the text.
            b.Use(Control.TagProperty, icon);
            ToolTip.SetTip(b, tip);
            b.Click += click;
            return b;
        }

        /// <summary>A ribbon toggle: icon above its text.</summary>
        public static ToggleButton RibbonTool(string text, string icon, string tip, EventHandler<Avalonia.Interactivity.RoutedEventArgs> click)
        {
            // A toggle is never focusable, whereas a button's focusability is left to the caller.
            var b = Look(new ToggleButton { Content = text, Focusable = false }, "ribbonTool");
            b.Use(Control.TagProperty, icon);
            ToolTip.SetTip(b, tip);
            b.Click += click;
            return b;
        }

        /// <summary>
        /// A titled panel, one look in every window; no margin unless one is given.
        /// </summary>
        public static Border Card(Control child, Thickness? margin = null) =>
            Look(new Border { Child = child, Margin = margin ?? new Thickness(0) }, "card");

        /// <summary>
        /// A titled panel's title: the field label's look, larger and semi-bold,
        /// with a small gap beneath it.
        /// </summary>
        public static TextBlock CardTitle(string text) =>
            Look(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 4) }, "fieldLabel");

        /// <summary>
        /// A label over a control one row below it (above a TextBox, a ComboBox, a
        /// slider...), in the field label's look.
        /// </summary>
        public static TextBlock FieldLabel(string text) => Look(new TextBlock { Text = text }, "fieldLabel");

        /// <summary>
        /// A row's label, beside its control: centred on the control rather than
        /// stretching down the full row height, in the muted text brush.
        /// </summary>
        public static TextBlock SideLabel(string text) =>
            new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
                .Use(TextBlock.ForegroundProperty, "MutedTextBrush");

        /// <summary>
        /// The 4-pixel left margin keeps the mark off the control it follows in a row.
        /// </summary>
        public static HintMark Hint(string text) => new HintMark { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };

        /// <summary>
        /// Controls side by side in a horizontal StackPanel, in the order given.
        /// </summary>
        public static StackPanel Row(params Control[] children)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal };
            p.Children.AddRange(children);
            return p;
        }

        /// <summary>
        /// Controls side by side, one per column, for an explicit layout. Unlike
        /// <see cref="Row"/> this numbers the columns itself, so the children do
        /// not have to say which one they are going in.
        /// </summary>
        public static Grid Columns(string columns, params Control[] children)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
            // Columns are assigned by position. With "Auto,*", children[0] sits in column 0 sized
            // to its content and children[1] fills the rest.
            for (var i = 0; i < children.Length; i++)
            {
                Grid.SetColumn(children[i], i);
                grid.Children.Add(children[i]);
            }
            return grid;
        }

        /// <summary>A window's status line: a divider above it and the page's padding around it.</summary>
        public static Border StatusBar(Control child) => new Border { Child = child, Padding = new Thickness(12, 6), BorderThickness = new Thickness(0, 1, 0, 0) }
            .Use(Border.BackgroundProperty, "SurfaceBrush").Use(Border.BorderBrushProperty, "BorderBrush");

        /// <summary>
        /// The window's shape: a ribbon on top, the page under it, a status line below.
        /// </summary>
        public static Grid Shell(Control ribbon, Control page, Control status)
        {
            // Rows can be set before the children are added. The ribbon keeps the default row 0.
            Grid.SetRow(page, 1);
            Grid.SetRow(status, 2);
            // The ribbon and the status line take their own height; the page gets every row pixel
            // left between them.
            return new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Children = { ribbon, page, status } };
        }

        /// <summary>
        /// A combo over fixed choices, each named by its value and shown as its
        /// wording.
        /// </summary>
        public static ComboBox Choices(params (string Text, string Tag)[] items)
        {
            var box = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            // Select falls back to the first item, so a box built with no items has nothing to
            // fall back on.
            foreach (var (text, tag) in items)
                box.Items.Add(new ComboBoxItem { Content = text, Tag = tag });
            return box;
        }

        /// <summary>Selects the item whose Tag is this one; the first item when nothing matches.</summary>
        public static void Select(ComboBox box, string tag) => box.SelectedItem = box.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == tag) ?? box.Items[0];

        /// <summary>The Tag of the chosen item: its stable value behind what it is worded as.</summary>
        public static string TagOf(ComboBox box) => (string)((ComboBoxItem)box.SelectedItem!).Tag!;
    }
}
