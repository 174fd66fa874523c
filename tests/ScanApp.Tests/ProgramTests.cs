/*
 * Drives the program through its windows in a headless Avalonia session, the way a user would.
 * Each test sets the static App.Settings, opens the main window or a child window, then clicks,
 * types and presses keys. It then checks the settings, the text shown and the files left in a
 * folder of its own. Scanning uses SANE's test scanner test:0, and stitching uses pages built by
 * StitchingTests. Every test shares App.Settings, so Main resets destination, name and format, and
 * the settings test puts its units back. The classes at the end test the album's trash rule, the
 * stitch canvas and the levels control on their own.
 */
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Processing.Stitching;
using ArchiveTools.Shared.Scanning;
using ArchiveTools.Shared.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ScanApp.Dialogs;
using ScanApp.Infrastructure;

namespace ScanApp.Tests;

// Each job of the program, from its main window, as the program joins it: the App's settings, the real hosts and
// SANE's test scanner.
public class ProgramTests
{
    static string Folder()
    {
        // Eight hex characters of a new Guid give each test its own folder under Ui.Home's
        // "scans".
        var folder = Path.Combine(Ui.Home, "scans", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        return folder;
    }

    static MainWindow Main(string? destination = null)
    {
        // App.Settings is set before the window is made, and the window shows these values, as the
        // first test checks with "pic0001". A null destination becomes the empty string.
        App.Settings.Destination = destination ?? "";
        App.Settings.FileName = "pic0001";
        App.Settings.Format = FileFormat.Tiff;
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Uses First, so it throws InvalidOperationException when no descendant matches, which fails
    /// the test at once.
    /// </summary>
    static T Find<T>(Visual root, Func<T, bool> which) where T : Visual => root.GetVisualDescendants().OfType<T>().First(which);

    static Button Button(Visual root, string text) => Find<Button>(root, b => b.Content as string == text);

    /// <summary>
    /// Matches any TextBlock whose text contains the given words, so a status line or message with
    /// more text around them still counts.
    /// </summary>
    static bool Says(Visual root, string text) => root.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text) == true);

    static void Type(Window window, TextBox box, string text)
    {
        box.Focus();
        box.Text = text;
        // Setting Text alone does not commit the value. The tests below check App.Settings only
        // after this Enter.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
    }

    static async Task Until(Func<bool> done, int seconds = 60)
    {
        // Polls every 20 ms and throws TimeoutException once the count passes seconds × 1000, by
        // default 60000. The count adds 20 per pass, whatever time the delay really took.
        for (var waited = 0; !done(); waited += 20)
        {
            if (waited > seconds * 1000) throw new TimeoutException();
            await Task.Delay(20);
        }
    }

    static List<AlbumPicture> Pictures(AlbumWindow album)
        => Find<ItemsControl>(album, c => c.ItemsSource is IEnumerable<AlbumPicture>).Items.OfType<AlbumPicture>().ToList();

    /// <summary>
    /// The seed picks the page, so the same seed gives the same 600 × 400 page.
    /// </summary>
    static Raster Page(int seed) => StitchingTests.Page(600, 400, seed);

    [Fact]
    public Task The_main_window_opens_in_the_theme_with_the_settings_and_its_last_place() => Ui.Run(async () =>
    {
        var first = Main();
        first.Width = 1234;
        first.Height = 777;
        await Ui.Settle();
        first.Close();
        // Closing the first window writes its size to the placement file, as JSON properties found
        // in this order.
        Assert.Contains("\"Width\":1234,\"Height\":777", File.ReadAllText(AppPaths.WindowPlacementFile));

        var main = Main();
        await Task.Yield();
        Assert.Equal("pic0001", Find<TextBox>(main, t => t.Text == "pic0001").Text);
        // The accent brush must resolve for the window's current theme variant.
        Assert.True(main.TryFindResource("AccentBrush", main.ActualThemeVariant, out var accent) && accent is Avalonia.Media.IBrush);
        Assert.True(File.Exists(AppPaths.SettingsFile));
        main.Close();
    });

    [Fact]
    public Task A_typed_destination_is_taken_and_one_that_is_not_there_refused() => Ui.Run(async () =>
    {
        var folder = Folder();
        var main = Main();
        Type(main, main.DestinationBox, folder);
        Assert.Equal(folder, App.Settings.Destination);
        Assert.Contains(folder, main.Title);

        // A folder that does not exist is refused: the setting keeps the earlier folder and the
        // refusal is shown.
        Type(main, main.DestinationBox, folder + "-gone");
        Assert.Equal(folder, App.Settings.Destination);
        Assert.True(Says(main, "There is no folder " + folder + "-gone"));
        main.Close();
        await Task.CompletedTask;
    });

    [Fact]
    public Task The_file_name_shows_the_next_two_free_names_and_refuses_a_bad_one() => Ui.Run(async () =>
    {
        var folder = Folder();
        // An existing scan_0010.tif is taken, so after scan_0009 the next free name skips to
        // scan_0011.
        File.WriteAllText(Path.Combine(folder, "scan_0010.tif"), "");
        var main = Main(folder);
        var name = Find<TextBox>(main, t => t.Text == "pic0001");

        Type(main, name, "scan_0009");
        Assert.Equal("scan_0009", App.Settings.FileName);
        Assert.True(Says(main, "scan_0009.tif, then scan_0011.tif"));

        // A name with a path separator or only spaces is refused, and the last good name stays in
        // the settings.
        Type(main, name, "a/b");
        Assert.True(Says(main, "A file name cannot hold"));
        Type(main, name, "  ");
        Assert.True(Says(main, "A file name is needed"));
        Assert.Equal("scan_0009", App.Settings.FileName);
        main.Close();
        await Task.CompletedTask;
    });

    [Fact]
    public Task The_format_shows_its_own_rows_and_keeps_a_quality_from_1_to_100() => Ui.Run(async () =>
    {
        var main = Main(Folder());
        // The first ComboBox is the format box; its index is cast to FileFormat.
        var format = main.GetVisualDescendants().OfType<ComboBox>().First();
        // The box offering "CCITT G4" is the black-and-white compression row. It shows for TIFF
        // only.
        var blackWhite = Find<ComboBox>(main, c => c.Items.OfType<ComboBoxItem>().Any(i => i.Content as string == "CCITT G4"));
        Assert.True(blackWhite.IsVisible);

        format.SelectedIndex = (int)FileFormat.Jpg;
        Assert.Equal(FileFormat.Jpg, App.Settings.Format);
        Assert.False(blackWhite.IsVisible);
        // The quality box is found by the quality it already shows.
        var quality = Find<TextBox>(main, t => t.Text == App.Settings.JpgQuality.ToString());
        Assert.True(quality.IsVisible);
        // 101 is out of range, so the message appears; 75 is then kept and the file name shown
        // ends in .jpg.
        Type(main, quality, "101");
        Assert.True(Says(main, "Quality is a whole number from 1 to 100"));
        Type(main, quality, "75");
        Assert.Equal(75, App.Settings.JpgQuality);
        Assert.True(Says(main, "pic0001.jpg"));
        main.Close();
        await Task.CompletedTask;
    });

    [Fact]
    public Task The_settings_window_keeps_on_save_and_refuses_a_bad_level() => Ui.Run(async () =>
    {
        var main = Main(Folder());
        // A saved scanner whose brightness runs from -100 to 100 gives the Scanning page a
        // brightness box to check.
        App.Settings.Scanners["test:0"] = new ScannerSettings { Name = "Test", SaidWidth = 297, SaidHeight = 297, SaidBrightness = new ScannerLevel(-100, 100) };
        App.Settings.Units = Units.Millimetres;
        var menu = Find<ShellMenu>(main, _ => true).Open();
        menu.Items.OfType<MenuItem>().First(i => i.Header as string == "Settings").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var settings = await Ui.Owned<SettingsWindow>(main);

        var pages = Find<SettingsPages>(settings, _ => true);
        Assert.True(settings.GetVisualDescendants().OfType<RadioButton>().First().IsChecked);
        pages.Show("Units");
        await Ui.Settle();
        // On the Units page, the visible two-item box set to index 1 gives Inches after a save.
        Find<ComboBox>(settings, c => c.Items.Count == 2 && c.IsVisible).SelectedIndex = 1;
        pages.Show("Scanning");
        await Ui.Settle();
        var levels = settings.GetVisualDescendants().OfType<TextBox>().Where(t => t.IsVisible).ToList();
        var brightness = levels.Last(t => t.IsEnabled);
        // 500 is outside the scanner's -100 to 100, so Save is refused with a message. Closing it
        // leaves the Scanning page shown and Units still Millimetres, so nothing was saved.
        brightness.Text = "500";
        Ui.Click(Button(settings, "Save"));
        var refused = await Ui.Owned<MessageDialog>(settings);
        Ui.Click(refused.Buttons[0]);
        Assert.Equal("Scanning", pages.Shown?.Header);
        Assert.Equal(Units.Millimetres, App.Settings.Units);

        // With the box empty, Save goes through and closes the window, and the units change to
        // Inches. They are set back after the check for the tests that follow.
        brightness.Text = "";
        Ui.Click(Button(settings, "Save"));
        await Until(() => !settings.IsVisible);
        Assert.Equal(Units.Inches, App.Settings.Units);
        App.Settings.Units = Units.Millimetres;
        main.Close();
    });

    [Fact]
    public Task The_scan_window_previews_scans_frames_and_feeds_into_the_destination() => Ui.Run(async () =>
    {
        var folder = Folder();
        var main = Main(folder);
        App.Settings.Scan = new ScanWindowSettings { Resolution = 75, ScannerId = "test:0" };
        App.Settings.Scan.Frames["test:0"] = [new ScanArea(10, 10, 40, 30), new ScanArea(60, 10, 30, 30)];
        // Grey bed scans are written as Grey4, which holds two to four grey levels.
        App.Settings.Scan.BedKinds[ScanMode.Grey] = ScanKind.Grey4;
        App.Settings.Format = FileFormat.Png;
        Ui.Click(Button(main, "Scan"));
        var scan = await Ui.Owned<ScanWindow>(main);
        await scan.Ready;
        Assert.Equal("test:0", (scan.ScannerBox.SelectedItem as ScannerInfo)?.Id);

        await scan.PreviewAsync();
        await scan.BedAsync(ScanMode.Grey);
        await scan.FeedAsync(ScanMode.Colour);
        scan.ShowBed.IsChecked = true;
        Assert.True(scan.Frames.Editable);
        // A press at the corner of an area outside both frames starts a drag. Delete and Escape
        // come during the drag, and the two frames set above are what remain.
        var glass = scan.Frames.OnScreen(new ScanArea(20, 60, 40, 40));
        Assert.True(scan.Frames.Press(glass.TopLeft));
        scan.Frames.MoveTo(glass.Center);
        scan.Frames.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Delete });
        scan.Frames.MoveTo(glass.BottomRight);
        scan.Frames.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        Assert.Equal(2, scan.Frames.Frames.Count);
        scan.Close();
        // Two frames from the grey bed scan plus ten fed pages make 12 files. The preview adds
        // none.
        await Until(() => Says(main, "12 pictures scanned"));

        var files = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToList();
        Assert.Equal(12, files.Count);
        Assert.Equal("pic0001.png", files[0]);
        var frame = PictureFile.Read(Path.Combine(folder, "pic0001.png"));
        // A 40 mm frame at 75 dpi is 40 × 75 / 25.4 ≈ 118 pixels wide.
        Assert.Equal(40 * 75 / 25.4, frame.Width, 2.0);
        Assert.InRange(frame.Pixels.Distinct().Count(), 2, 4);
        // Names sort as the scan order: pic0001 and pic0002 are the grey frames, and pic0003 is
        // the first colour page from the feeder.
        Assert.False(PictureFile.Read(Path.Combine(folder, "pic0003.png")).IsGray);
        main.Close();
    });

    [Fact]
    public Task The_stitch_window_stitches_parts_from_the_destination_and_saves_the_sheet_there() => Ui.Run(async () =>
    {
        var folder = Folder();
        var page = Page(5);
        PictureFile.Write(StitchingTests.Part(page, Similarity.Identity, 380, 400), Path.Combine(folder, "left.tif"));
        // The second part shows the page shifted 220 pixels right. With 380-pixel parts, 160
        // pixels overlap.
        PictureFile.Write(StitchingTests.Part(page, Similarity.Of(0, 1, 220, 0), 380, 400), Path.Combine(folder, "right.tif"));
        var main = Main(folder);
        Ui.Click(Button(main, "Stitch"));
        var stitch = await Ui.Owned<StitchWindow>(main);

        await stitch.AddPartsAsync([Path.Combine(folder, "left.tif"), Path.Combine(folder, "right.tif")]);
        await stitch.LineUpAsync();
        // Lining up must find that 220-pixel shift between the parts to within a pixel.
        Assert.Equal(220, stitch.Parts[1].Placed!.Value.Tx - stitch.Parts[0].Placed!.Value.Tx, 1.0);
        await stitch.StitchAsync(asPlaced: false);
        Assert.NotNull(stitch.Result);
        Assert.False(stitch.CanvasBar.IsVisible);
        await stitch.SaveAsync();

        var sheet = PictureFile.Read(Path.Combine(folder, "left-stitched.tif"));
        // 220 + 380 = 600, and the sheet is saved beside the first part with "-stitched" added to
        // its name.
        Assert.InRange(sheet.Width, 599, 602);
        stitch.Close();
        main.Close();
    });

    [Fact]
    public Task The_album_turns_and_deletes_what_is_saved_and_asks_on_closing_with_changes() => Ui.Run(async () =>
    {
        var folder = Folder();
        foreach (var n in new[] { 1, 2, 3 }) PictureFile.Write(Page(n), Path.Combine(folder, $"pic000{n}.png"));
        var before = PictureFile.Read(Path.Combine(folder, "pic0001.png"));
        var main = Main(folder);
        Ui.Click(Button(main, "Album"));
        var album = await Ui.Owned<AlbumWindow>(main);
        var pictures = Pictures(album);
        Assert.Equal(3, pictures.Count);

        album.ClickOn(pictures[0], KeyModifiers.None, 1);
        // Ctrl+R turns the first picture and Delete marks the third. Neither touches the files
        // until the changes are saved.
        await album.Press(Key.R, KeyModifiers.Control)!;
        album.ClickOn(pictures[2], KeyModifiers.None, 1);
        await album.Press(Key.Delete, KeyModifiers.None)!;
        album.Close();
        var ask = await Ui.Owned<MessageDialog>(album);
        // Cancel on the closing question keeps the album open with its changes.
        Ui.Click(ask.Buttons.First(b => b.Content as string == "Cancel"));
        Assert.True(album.IsVisible);

        var saving = album.SaveChangesAsync();
        // The first button of the message confirms the save, and SaveChangesAsync then returns
        // true.
        Ui.Click((await Ui.Owned<MessageDialog>(album)).Buttons[0]);
        Assert.True(await saving);
        var turned = PictureFile.Read(Path.Combine(folder, "pic0001.png"));
        // The turned picture is a quarter turn, so width and height swap.
        Assert.Equal((before.Height, before.Width), (turned.Width, turned.Height));
        Assert.False(File.Exists(Path.Combine(folder, "pic0003.png")));
        // The deleted file goes to the freedesktop trash under the home folder.
        Assert.True(File.Exists(Path.Combine(Ui.Home, ".local", "share", "Trash", "files", "pic0003.png")));
        album.Close();
        main.Close();
    });

    [Fact]
    public Task The_picture_window_crops_and_saves_over_the_file() => Ui.Run(async () =>
    {
        var folder = Folder();
        PictureFile.Write(Page(4), Path.Combine(folder, "pic0001.png"));
        var album = new AlbumWindow(folder);
        album.Show();
        await Ui.Settle();
        var picture = Pictures(album).Single();
        var opening = album.OpenAsync(picture);
        var window = await Ui.Owned<PictureWindow>(album);
        var view = Find<PictureView>(window, _ => true);
        await Until(() => view.Source is not null);

        // Zooms in about (10, 10). The next steps check that widening the window keeps the same
        // picture point in the middle of the view, within a pixel.
        view.Wheel(240, KeyModifiers.None, new Point(10, 10));
        var middle = view.FromView(new Point(view.Bounds.Width / 2, view.Bounds.Height / 2));
        window.Width += 100;
        await Ui.Settle();
        var kept = view.FromView(new Point(view.Bounds.Width / 2, view.Bounds.Height / 2));
        Assert.Equal(middle.X, kept.X, 1.0);
        Assert.Equal(middle.Y, kept.Y, 1.0);
        view.ZoomToFit();

        // Shift+C picks the crop tool.
        await window.Press(Key.C, KeyModifiers.Shift)!;
        Assert.Equal(PictureTool.Crop, view.Tool);
        // a frame at the least width by the left edge, its left edge dragged once zoomed out
        window.MouseDown(view.TranslatePoint(view.ToView(new Point(0.5, 50)), window)!.Value, MouseButton.Left);
        window.MouseMove(view.TranslatePoint(view.ToView(new Point(1, 150)), window)!.Value);
        window.MouseUp(view.TranslatePoint(view.ToView(new Point(1, 150)), window)!.Value, MouseButton.Left);
        view.Wheel(-240, KeyModifiers.None, new Point(200, 200));
        // After zooming out, a press 2 screen pixels left of the frame's left edge catches that
        // edge. Dragging it 5 more pixels left stops at the picture's edge, 0.
        var edge = view.TranslatePoint(view.ToView(new Point(0.5, 100)), window)!.Value + new Point(-2, 0);
        window.MouseDown(edge, MouseButton.Left);
        window.MouseMove(edge + new Point(-5, 0));
        window.MouseUp(edge + new Point(-5, 0), MouseButton.Left);
        Assert.Equal(0, view.CropFrame!.Value.Left);
        view.ZoomToFit();
        // A second frame from (100, 50) to (300, 250) picture pixels is 200 × 200; Enter applies
        // it.
        var from = view.ToView(new Point(100, 50));
        var to = view.ToView(new Point(300, 250));
        window.MouseDown(view.TranslatePoint(from, window)!.Value, MouseButton.Left);
        window.MouseMove(view.TranslatePoint(to, window)!.Value);
        window.MouseUp(view.TranslatePoint(to, window)!.Value, MouseButton.Left);
        Assert.NotNull(view.CropPixels);
        await window.Press(Key.Enter, KeyModifiers.None)!;

        var saving = window.SaveChangesAsync();
        Ui.Click((await Ui.Owned<MessageDialog>(window)).Buttons[0]);
        Assert.True(await saving);
        var saved = PictureFile.Read(Path.Combine(folder, "pic0001.png"));
        // The saved file is 200 high, and as wide as any crop still shown or 200.
        Assert.Equal((view.CropPixels?.Width ?? 200, 200), (saved.Width, saved.Height));
        window.Close();
        await opening;
        album.Close();
    });

    [Fact]
    public Task The_menu_checks_for_updates_deletes_old_logs_and_tells_about_the_program() => Ui.Run(async () =>
    {
        var main = Main(Folder());
        var old = Path.Combine(AppPaths.LogDirectory, "ScanApp-20200101.log");
        // A log named for an old day, and 2048 bytes long, for the menu item to remove.
        File.WriteAllText(old, new string('x', 2048));
        var shell = Find<ShellMenu>(main, _ => true);
        string? said = null;
        shell.Said += text => said = text;

        // The menu is opened fresh for each item, since a click may close it.
        MenuItem Item(string start) => shell.Open().Items.OfType<MenuItem>().First(i => (i.Header as string)!.StartsWith(start));
        Item("Delete old logs").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.False(File.Exists(old));
        Assert.StartsWith("Deleted 1 old log", said);

        Item("Check for updates").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var check = await Ui.Owned<MessageDialog>(main);
        Assert.True(Says(check, "This build does not check for updates"));
        Ui.Click(check.Buttons[0]);
        await Until(() => !check.IsVisible);

        Item("About").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var about = await Ui.Owned<MessageDialog>(main);
        Assert.True(Says(about, "ScanApp"));
        Ui.Click(about.Buttons[0]);
        main.Close();
    });
}

public class ProgramRuleTests
{
    [Fact]
    public Task A_folder_with_no_trash_deletes_nothing() => Ui.Run(async () =>
    {
        // A folder made under the system temp directory, where the album finds no trash to use.
        var folder = Directory.CreateTempSubdirectory("no-trash").FullName;
        PictureFile.Write(StitchingTests.Page(200, 100, 1), Path.Combine(folder, "pic0001.png"));
        var album = new AlbumWindow(folder);
        album.Show();
        await Ui.Settle();
        var picture = album.GetVisualDescendants().OfType<ItemsControl>().First(c => c.ItemsSource is IEnumerable<AlbumPicture>)
            .Items.OfType<AlbumPicture>().Single();

        album.ClickOn(picture, KeyModifiers.None, 1);
        var deleting = album.Press(Key.Delete, KeyModifiers.None)!;
        var refused = await Ui.Owned<MessageDialog>(album);
        // Delete is refused with a message, and the picture is not marked Deleted.
        Assert.Contains(refused.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Delete is not possible here");
        Ui.Click(refused.Buttons[0]);
        await deleting;
        Assert.False(picture.Deleted);
        album.Close();
    });
}

public class StitchViewTests
{
    // A part of 200 × 100 pixels at (50, 50) on a canvas shown at 100%, so the screen's pixels are the canvas's.
    static (Window Window, StitchView View, List<object> Said) Canvas()
    {
        var view = new StitchView();
        var window = new Window { Width = 600, Height = 400, Content = view };
        window.Show();
        var picture = new Avalonia.Media.Imaging.WriteableBitmap(new PixelSize(200, 100), new Vector(96, 96));
        // The part is placed by a similarity with translation (50, 50). With fit off, it covers
        // screen x 50–250 and y 50–150.
        view.ShowCanvas([new StitchView.Layer(0, picture, new Size(200, 100), Similarity.Of(0, 1, 50, 50), new Rect(0, 0, 200, 100))], 0, fit: false);
        var said = new List<object>();
        // Each move and each crop change adds its value, so said[^1] is the latest.
        view.PartMoved += (_, moved) => said.Add(moved.Place);
        view.CropBoxChanged += (_, cropped) => said.Add(cropped.Box);
        return (window, view, said);
    }

    [Fact]
    public Task Dragging_or_the_arrows_move_the_taken_part_by_picture_pixels() => Ui.Run(async () =>
    {
        var (window, view, said) = Canvas();
        window.MouseDown(new Point(100, 80), MouseButton.Left);
        window.MouseMove(new Point(130, 100));
        window.MouseUp(new Point(130, 100), MouseButton.Left);
        // A drag of (30, 20) from inside the part moves it from (50, 50) to (80, 70).
        Assert.Equal(Similarity.Of(0, 1, 80, 70), said[^1]);

        view.Focus();
        window.KeyPress(Key.Right, RawInputModifiers.Shift, PhysicalKey.ArrowRight, null);
        window.KeyPress(Key.Up, RawInputModifiers.None, PhysicalKey.ArrowUp, null);
        // Shift+Right moves 10 pixels and Up moves 1, so (80, 70) becomes (90, 69).
        Assert.Equal(Similarity.Of(0, 1, 90, 69), said[^1]);
        window.Close();
        await Task.CompletedTask;
    });

    [Fact]
    public Task The_crop_box_stays_on_the_picture() => Ui.Run(async () =>
    {
        var (window, view, said) = Canvas();
        // Pressing at x 250, the part's right edge, and dragging beyond the picture keeps the crop
        // box at the full 200 × 100.
        window.MouseDown(new Point(250, 100), MouseButton.Left);
        window.MouseMove(new Point(500, 100));
        window.MouseUp(new Point(500, 100), MouseButton.Left);
        Assert.Equal(new Rect(0, 0, 200, 100), said[^1]);

        window.MouseDown(new Point(250, 100), MouseButton.Left);
        window.MouseMove(new Point(200, 100));
        window.MouseUp(new Point(200, 100), MouseButton.Left);
        // Dragging that edge back 50 screen pixels gives a box 150 wide, in the part's own pixels.
        Assert.Equal(new Rect(0, 0, 150, 100), said[^1]);

        // the reset is offered on a right-click in the part, and not kept to open on every right-click after
        window.MouseDown(new Point(100, 80), MouseButton.Right);
        window.MouseUp(new Point(100, 80), MouseButton.Right);
        // After the right-click is released, no context menu is left set on the view.
        Assert.Null(view.ContextMenu);
        window.Close();
        await Task.CompletedTask;
    });
}

public class LevelsControlTests
{
    [Fact]
    public Task The_middle_handle_dragged_sets_the_gamma_that_makes_its_grey_middle_grey() => Ui.Run(async () =>
    {
        var levels = new LevelsControl { Width = 256 };
        var window = new Window { Width = 300, Height = 200, Content = levels };
        window.Show();
        // Black 0, white 255 and gamma 1 put the middle handle at x 127.5 on a 256-wide control.
        levels.Set(0, 255, 1);
        await Ui.Settle();
        int changed = 0;
        levels.Changed += (_, _) => changed++;

        var at = levels.TranslatePoint(new Point(127.5, 80), window)!.Value;
        var to = levels.TranslatePoint(new Point(64, 80), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);

        Assert.True(changed > 0);
        var table = new ScanAdjustments { Black = levels.Black, White = levels.White, Gamma = levels.Gamma }.Table();
        // Dragging the middle handle to 64 sets a gamma that maps input 64 to about mid-grey, 126
        // to 130.
        Assert.InRange(table[64], 126, 130);
        window.Close();
    });
}
