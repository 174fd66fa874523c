/*
 * Builds a four-page settings window, fills the units box and scan-ahead switch from App.Settings,
 * and saves everything when the pages raise Saving. Saving first asks the scanner card to check
 * its boxes, and refuses on the first problem it reports. Otherwise it writes the units, scan
 * ahead, the scanner card and the other pages into App.Settings in that order, saves them to disk,
 * and closes with true.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Views;
using ScanApp.Infrastructure;
using static ScanApp.Views.Build;

namespace ScanApp.Dialogs;

// The settings window: appearance, units, scanning and updates, saved together.
public sealed class SettingsWindow : Window
{
    private readonly SettingsPages Pages = new();
    private readonly ComboBox UnitsBox = Choices(("Millimetres", "Millimetres"), ("Inches", "Inches"));
    private readonly CheckBox ScanAheadSwitch = Look(new CheckBox { Content = "Scan ahead" }, "switch");
    private readonly ScannerCard ScannerCard;

    public SettingsWindow()
    {
        Title = "Settings";
        Width = 720;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        UnitsBox.Width = 220;
        UnitsBox.HorizontalAlignment = HorizontalAlignment.Left;

        var settings = App.Settings;
        Pages.Pages.Add(new AppearancePage());
        Pages.Pages.Add(new SettingsPage
        {
            Header = "Units",
            Content = new StackPanel { Children = { Card(new StackPanel
            {
                Children = { FieldLabel("Measure in"), UnitsBox },
            }) } },
        });
        // The card starts in the saved unit, so what it shows matches the box's selection before
        // the handler below is attached.
        ScannerCard = new ScannerCard(settings.Scanners.Values, settings.Units == Units.Inches);
        Pages.Pages.Add(new SettingsPage
        {
            Header = "Scanning",
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    Card(Row(ScanAheadSwitch, Hint(
                        "The feeder takes the next sheet before the PC has the page before: " +
                        "faster, but some scanners jam at high resolutions. Used by the next feed " +
                        "once saved."))),
                    ScannerCard,
                },
            },
        });
        Pages.Pages.Add(new UpdatesPage());
        Pages.Saving += OnSave;
        Content = Pages;

        // The index is the enum value: Millimetres is 0 and Inches is 1, matching the order of the
        // choices. Setting it before the handler is attached means loading converts nothing.
        UnitsBox.SelectedIndex = (int)settings.Units;
        ScanAheadSwitch.IsChecked = settings.ScanAhead;
        // Whoever set the calibration is still open while Measure in changes, so a box
        // keeps its millimetres and shows them in the new unit.
        UnitsBox.SelectionChanged += (_, _) => ScannerCard.Inches = UnitsBox.SelectedIndex == 1;
    }

    // A setting the scanner card refuses is shown on the Scanning page, and nothing is
    // saved.
    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        if (ScannerCard.Check() is { } problem)
        {
            Pages.Show("Scanning");
            await MessageDialog.ShowAsync(this, "Settings", problem.Title, problem.Message);
            return;
        }
        var settings = App.Settings;
        // A box with nothing selected has index -1, which the clamp saves as Millimetres.
        settings.Units = (Units)Math.Clamp(UnitsBox.SelectedIndex, 0, 1);
        settings.ScanAhead = ScanAheadSwitch.IsChecked == true;
        ScannerCard.Keep();
        Pages.Keep();
        App.SaveSettings();
        // True is the result handed back to whoever opened this window as a dialog.
        Close(true);
    }
}
