/*
 * Drives the shared Avalonia controls, settings pages and dialogs inside the headless session that
 * Ui.Run dispatches onto. Each test builds its controls, hosts them in a window from Shown so
 * their templates are applied, and yields once so layout can run. It then inspects the visual or
 * logical tree, or raises clicks and key presses through the Ui helpers. The colour-scheme test
 * puts the light scheme back before closing, because every test shares one App and its settings.
 */
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Avalonia.VisualTree;

namespace ScanApp.Tests;

public class SharedUiTests
{
    /// <summary>
    /// Resource keys the theme must supply in both variants; a failure message names the key and
    /// variant that was missing or null.
    /// </summary>
    static readonly string[] Keys =
    [
        "AccentBrush", "AccentDarkBrush", "AccentForegroundBrush", "AccentHoverBrush", "BackgroundBrush", "BorderBrush",
        "CardBorderBrush", "ChipBorderBrush", "ChipTextBrush", "ControlPressedBrush", "DangerBrush", "DangerFillBrush",
        "DangerHoverBrush", "DisabledBorderBrush", "DisabledFillBrush", "DisabledTextBrush", "ErrorBrush", "HoverBorderBrush",
        "MutedTextBrush", "RowHoverBrush", "SecondaryHoverBrush", "SurfaceBrush", "SwitchDisabledKnobBrush",
        "SwitchDisabledOnBrush", "TextOnAccentBrush", "TextPrimaryBrush", "TextSecondaryBrush", "WarningBrush", "UiFont", "icAlbum",
    ];

    /// <summary>
    /// Visual descendants and template parts only exist once the control sits in a shown window;
    /// the window is returned so the test can close it.
    /// </summary>
    static Window Shown(Control content)
    {
        var window = new Window { Width = 500, Height = 400, Content = content };
        window.Show();
        return window;
    }

    /// <summary>
    /// Finds a named template part by walking the visual tree; First throws when no descendant of
    /// that type has the name, so a missing part fails the test at this call.
    /// </summary>
    static T Part<T>(Control control, string name) where T : Control
        => control.GetVisualDescendants().OfType<T>().First(c => c.Name == name);

    [Fact]
    public Task The_theme_gives_every_resource_in_light_and_dark_and_draws_its_templates() => Ui.Run(async () =>
    {
        foreach (var variant in new[] { ThemeVariant.Light, ThemeVariant.Dark })
            foreach (var key in Keys)
                Assert.True(Application.Current!.TryGetResource(key, variant, out var value) && value is not null, $"{key} in {variant}");

        // Use sets the Tag on the ribbon button; the test then expects exactly one Path with
        // geometry data inside its template.
        var ribbon = new Button { Content = "Scan", Classes = { "ribbonBtn" } }.Use(Control.TagProperty, "icScanner");
        var toggle = new CheckBox { Content = "Scan ahead", Classes = { "switch" } };
        var spin = new SpinBox();
        var window = Shown(new StackPanel { Children = { ribbon, toggle, spin } });
        // Yielding lets the dispatcher run the pending layout pass, so template parts exist before
        // they are looked up.
        await Task.Yield();

        Assert.IsAssignableFrom<Avalonia.Media.Geometry>(ribbon.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>().Single().Data);
        Assert.Equal("Scan", ((Avalonia.Controls.Presenters.ContentPresenter)Part<Control>(ribbon, "t")).Content);
        Assert.NotNull(Part<Border>(toggle, "Track"));
        Assert.NotNull(Part<Border>(toggle, "Knob"));
        // The spin box template must hold exactly two repeat buttons carrying the spinArrow class.
        Assert.Equal(2, spin.GetVisualDescendants().OfType<RepeatButton>().Count(b => b.Classes.Contains("spinArrow")));
        window.Close();
    });

    [Fact]
    public Task The_settings_pages_show_save_and_keep_the_colour_scheme() => Ui.Run(async () =>
    {
        var settings = App.Settings;
        var pages = new SettingsPages();
        var appearance = new AppearancePage();
        pages.Pages.Add(appearance);
        pages.Pages.Add(new SettingsPage { Header = "Units", Content = new TextBlock { Text = "units" } });
        pages.Pages.Add(new UpdatesPage());
        var window = Shown(pages);
        await Task.Yield();

        // Show selects a page by its header text, and Shown reports the page now selected.
        pages.Show("Units");
        Assert.Equal("Units", pages.Shown?.Header);
        bool saving = false;
        pages.Saving += (_, _) => saving = true;
        // The Save button is found by its content text; clicking it must raise Saving on the pages
        // control.
        Ui.Click(pages.GetVisualDescendants().OfType<Button>().First(b => (string?)b.Content == "Save"));
        Assert.True(saving);

        ((ComboBox)((StackPanel)((Border)appearance.Content!).Child!).Children[1]).SelectedIndex = 1;
        // With index 1 chosen in the appearance page's combo box, Keep must leave the shared
        // settings on Dark.
        pages.Keep();
        Assert.Equal(ColorScheme.Dark, settings.ColorScheme);
        // Puts back both the stored and the applied scheme, because App.Settings and the theme
        // outlive this test.
        settings.ColorScheme = ColorScheme.Light;
        ColorSchemes.Apply(ColorScheme.Light);
        window.Close();
    });

    [Fact]
    public Task A_spin_box_steps_with_the_arrows_and_refuses_what_is_no_number() => Ui.Run(async () =>
    {
        // Starting at 5 within 0..10, two Up presses give 7 and one Down press then gives 6.
        var spin = new SpinBox { Minimum = 0, Maximum = 10, Value = 5 };
        var window = Shown(new StackPanel { Children = { spin, new TextBox() } });
        await Task.Yield();
        var text = spin.GetVisualDescendants().OfType<TextBox>().First();
        // Key presses go to the focused element, so the spin box's inner text box must hold focus.
        text.Focus();

        window.KeyPress(Key.Up, RawInputModifiers.None, PhysicalKey.ArrowUp, null);
        window.KeyPress(Key.Up, RawInputModifiers.None, PhysicalKey.ArrowUp, null);
        Assert.Equal(7, spin.Value);
        window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
        Assert.Equal(6, spin.Value);

        // Text that is no number is not kept: moving focus to the plain TextBox beside the spin
        // box leaves the value at 6 and resets the text to "6".
        text.Text = "seven";
        window.GetLogicalDescendants().OfType<TextBox>().Last().Focus();
        Assert.Equal(6, spin.Value);
        Assert.Equal("6", spin.Text);

        // From 1, a step down and then a step up must end on 2 when Doubling is set.
        var doubling = new SpinBox { Doubling = true, Maximum = 64, Value = 1 };
        ((StackPanel)window.Content!).Children.Add(doubling);
        doubling.Step(-1);
        doubling.Step(+1);
        Assert.Equal(2, doubling.Value);
        window.Close();
    });

    [Theory]
    [InlineData("Save", Answer.Confirm)]
    [InlineData("Discard", Answer.Alternative)]
    [InlineData("Cancel", Answer.Cancel)]
    public Task A_message_dialog_answers_for_the_button_chosen(string button, Answer answer) => Ui.Run(async () =>
    {
        // AskAsync is not awaited here, because it completes only once a button is clicked; the
        // test first waits for the dialog to open over the owner.
        var owner = Shown(new TextBlock());
        var asked = MessageDialog.AskAsync(owner, "Close", "Save the changes?", "", "Save", "Discard");
        var dialog = await Ui.Owned<MessageDialog>(owner);
        Ui.Click(dialog.Buttons.First(b => (string?)b.Content == button));
        Assert.Equal(answer, await asked);
        owner.Close();
    });

    [Fact]
    public Task With_no_update_service_set_a_check_says_this_build_does_not_check() => Ui.Run(async () =>
    {
        // Clears the update address so the check has no service to reach; the variable is
        // process-wide, so a value set elsewhere could otherwise leak in.
        Environment.SetEnvironmentVariable("SCANAPP_UPDATE_URL", null);
        var owner = Shown(new TextBlock());
        var checking = AppUpdates.CheckNowAsync(owner);
        var dialog = await Ui.Owned<MessageDialog>(owner);
        Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "This build does not check for updates");
        // Clicking the dialog's first button closes it, which lets the check task finish.
        Ui.Click(dialog.Buttons[0]);
        await checking;
        owner.Close();
    });
}
