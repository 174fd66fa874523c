/*
 * Lets the user choose a destination folder, a base file name and a picture format with its
 * compression options, and opens the scan, stitch and album dialogs. Each choice is written to
 * App.Settings and saved at once. Typed fields are taken on Enter or when they lose focus; bad
 * input puts a message in the status bar and shows the stored value again. ShowNextFile recomputes
 * the two upcoming file names after every change that can affect them. ShowFormat copies settings
 * into the combo boxes under the _showingFormat flag, which makes the selection handlers return
 * without saving.
 */
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Scanning;
using ArchiveTools.Shared.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ScanApp.Dialogs;
using ScanApp.Infrastructure;
using ScanApp.Views;
using Serilog;
using System.Globalization;
using static ArchiveTools.Shared.Views.Themed;
using static ScanApp.Views.Build;
namespace ScanApp;

public sealed class MainWindow : Window
{
    private readonly ShellMenu _menu = new() { Description = "Scans into a folder, and turns, deletes and stitches what was scanned." };
    internal readonly TextBox DestinationBox = new();
    internal readonly Button BrowseButton = Look(new Button { Content = "Browse…", Margin = new(8, 0, 0, 0) }, "secondary");
    private readonly TextBox FileNameBox = new() { Margin = new(0, 0, 0, 16) };
    private readonly TextBlock NextFileText = new()
    {
        FontFamily = new("Cascadia Mono, Consolas, DejaVu Sans Mono, Menlo, monospace"),
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
    /// <summary>
    /// The order of the items matters: ShowFormat and OnFormatChanged convert between the selected
    /// index and FileFormat by casting, so this list must follow the enum's order.
    /// </summary>
    private readonly ComboBox FormatBox = Choices(("TIFF", nameof(FileFormat.Tiff)), ("PNG", nameof(FileFormat.Png)), ("JPG", nameof(FileFormat.Jpg)), ("PDF", nameof(FileFormat.Pdf)));
    /// <summary>
    /// Black and white adds two more choices to the three shared compressions. The second value of
    /// each pair is an enum member name, which OnTiffChanged parses from TagOf of the selected
    /// item.
    /// </summary>
    private readonly ComboBox BlackWhiteBox = Choices([.. Compressions, ("PackBits", nameof(TiffCompression.Packbits)), ("CCITT G4", nameof(TiffCompression.CcittG4))]);
    private readonly ComboBox GreyBox = Choices(Compressions);
    private readonly ComboBox ColourBox = Choices(Compressions);
    private readonly ComboBox PdfBox = Choices(("Lossless", nameof(PdfCompression.Lossless)), ("JPG", nameof(PdfCompression.Jpg)));
    private readonly TextBox QualityBox = new() { Width = 60, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock BlackWhiteLabel = SideLabel("Black and white");
    private readonly TextBlock GreyLabel = SideLabel("Grey");
    private readonly TextBlock ColourLabel = SideLabel("Colour");
    private readonly StackPanel PdfLabel = Row(SideLabel("Compression"), Hint("Black-and-white pictures are CCITT G4 either way."));
    private readonly TextBlock QualityLabel = SideLabel("Quality");
    private readonly Grid FormatOptions = new()
    {
        Margin = new(0, 8, 0, 0),
        ColumnDefinitions = new("Auto,*"),
        RowDefinitions = new("Auto,Auto,Auto,Auto,Auto"),
    };
    private readonly TextBlock StatusText = new() { Text = "Ready", VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// Holds control characters 0 to 31 plus the nine printable characters that Refusal's message
    /// names.
    /// </summary>
    private static readonly char[] Forbidden = [.. Enumerable.Range(0, 32).Select(c => (char)c), '\\', '/', ':', '*', '?', '"', '<', '>', '|'];
    private static readonly (string, string)[] Compressions = [
        ("Uncompressed", nameof(TiffCompression.None)),
        ("LZW", nameof(TiffCompression.Lzw)),
        ("Deflate (ZIP)", nameof(TiffCompression.Deflate)),
    ];
    /// <summary>
    /// Static, so every MainWindow shares one ScanDriver. The Scanners property creates it on first
    /// use.
    /// </summary>
    private static ScanDriver? _scanners;
    /// <summary>
    /// True while ShowFormat writes settings into the controls, so the selection handlers ignore
    /// the changes it causes.
    /// </summary>
    private bool _showingFormat;

    /// <summary>
    /// Build must run before the Show methods, because they fill the controls it wires up. Window
    /// placement is restored here, and saved on closing, only when App.Started is set.
    /// </summary>
    public MainWindow()
    {
        Title = "ScanApp";
        Width = 1100;
        Height = 720;
        MinWidth = 900;
        MinHeight = 560;
        Icon = App.Icon;
        Build();
        _menu.Said += SetStatus;
        ShowDestination();
        ShowFileName();
        ShowFormat();
        if (App.Started) WindowPlacement.Restore(this);
        Activated += (_, _) => ShowNextFile();
        Closing += OnClosing;
        // Tunnel routing lets the window see Ctrl+O before the focused control, such as a TextBox,
        // can handle the key.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Also subscribed to the menu's Said event, so its messages reach the same status bar and log.
    /// </summary>
    public void SetStatus(string message)
    {
        StatusText.Text = message;
        Log.Information("Status: {Message}", message);
    }

    private void Build()
    {
        MenuItem settings = new() { Header = "Settings" };
        settings.Click += OnMenuSettings;
        _menu.Own.Add(settings);

        Border ribbon = Ribbon(_menu,
            Group("Destination", RibbonButton("Open folder", "icFolder", "Choose the folder the pictures are written to (Ctrl+O)", OnOpenFolder)),
            Group("Tools",
                RibbonButton("Scan", "icScanner", "Scan into the destination", OnScan),
                RibbonButton("Stitch", "icLayers", "Join pictures scanned in parts into one", OnStitch),
                RibbonButton("Album", "icAlbum", "See the pictures in the destination, and turn or delete them", OnAlbum)));

        BrowseButton.Click += OnOpenFolder;
        DestinationBox.LostFocus += (_, _) => TakeTypedDestination();
        DestinationBox.KeyDown += (_, e) => OnEnter(e, TakeTypedDestination);

        Border destination = Card(new StackPanel
        {
            Children =
            {
                CardTitle("Destination"),
                FieldLabel("Save to"),
                Columns("*,Auto", DestinationBox, BrowseButton),
            },
        });

        FileNameBox.TextChanged += (_, _) => ShowNextFile();
        FileNameBox.LostFocus += (_, _) => TakeTypedFileName();
        FileNameBox.KeyDown += (_, e) => OnEnter(e, TakeTypedFileName);

        Border fileName = Card(new StackPanel
        {
            Children =
            {
                CardTitle("File name"),
                Row(
                    FieldLabel("Base file name"),
                    Hint("Its last number counts on with every picture. A name already taken is skipped.")),
                FileNameBox,
                FieldLabel("Next file"),
                NextFileText,
            },
        });

        FormatBox.SelectionChanged += OnFormatChanged;
        BlackWhiteBox.SelectionChanged += OnTiffChanged;
        GreyBox.SelectionChanged += OnTiffChanged;
        ColourBox.SelectionChanged += OnTiffChanged;
        PdfBox.SelectionChanged += OnPdfChanged;
        QualityBox.LostFocus += (_, _) => TakeTypedQuality();
        QualityBox.KeyDown += (_, e) => OnEnter(e, TakeTypedQuality);

        // Keeps the caption column at least 110 wide, whichever rows are visible.
        FormatOptions.ColumnDefinitions[0].MinWidth = 110;
        Control[][] rows =
        [
            [BlackWhiteLabel, BlackWhiteBox],
            [GreyLabel, GreyBox],
            [ColourLabel, ColourBox],
            [PdfLabel, PdfBox],
            [QualityLabel, QualityBox],
        ];
        // Puts row i's caption in column 0 and its input in column 1. A hidden row leaves its Auto
        // row with no height.
        for (int row = 0; row < rows.Length; row++)
        {
            Control caption = rows[row][0], input = rows[row][1];
            Grid.SetRow(caption, row);
            Grid.SetRow(input, row);
            Grid.SetColumn(input, 1);
            caption.VerticalAlignment = VerticalAlignment.Center;
            input.Margin = new(0, 4);
            FormatOptions.Children.Add(caption);
            FormatOptions.Children.Add(input);
        }

        Border format = Card(new StackPanel
        {
            Children =
            {
                CardTitle("File format"),
                FieldLabel("Format"),
                FormatBox,
                FormatOptions,
            },
        });

        TextBlock heading = Look(new TextBlock { Text = "Project", Margin = new(0, 0, 0, 16) }, "pageHeader");
        // The two empty controls in the 16-wide columns are gaps between three equal cards.
        Grid columns = Columns("*,16,*,16,*", destination, new Control(), fileName, new Control(), format);

        ScrollViewer body = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new StackPanel
        {
            Margin = new(20),
            Children = { heading, columns },
        } };

        Themed.Use(StatusText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        Content = Shell(ribbon, body, StatusBar(StatusText));
    }

    /// <summary>
    /// Marks the key as handled once the value is taken, so Enter goes no further.
    /// </summary>
    private static void OnEnter(KeyEventArgs e, Action take)
    {
        if (e.Key != Key.Enter) return;
        take();
        e.Handled = true;
    }

    private void ShowDestination()
    {
        string destination = App.Settings.Destination;
        DestinationBox.Text = destination;
        // An empty destination leaves the title as plain "ScanApp".
        Title = destination.Length == 0 ? "ScanApp" : $"ScanApp — {destination}";
    }

    /// <summary>
    /// The picker starts in the current destination only when that folder exists. Cancelling, or
    /// picking a folder with no local path, changes nothing.
    /// </summary>
    private async void OnOpenFolder(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose the folder the pictures are written to",
            SuggestedStartLocation = Directory.Exists(App.Settings.Destination)
                ? await StorageProvider.TryGetFolderFromPathAsync(App.Settings.Destination)
                : null,
        });
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } folder) return;
        SetDestination(folder);
    }

    /// <summary>
    /// Saves the folder at once, then refreshes the box, the title and the next-file preview.
    /// </summary>
    internal void SetDestination(string folder)
    {
        App.Settings.Destination = folder;
        App.SaveSettings();
        ShowDestination();
        ShowNextFile();
        SetStatus("Pictures are written to " + folder);
    }

    /// <summary>
    /// Surrounding spaces and quotes are stripped, so a pasted "D:\Scans" with quotes works. Only
    /// an absolute path to an existing folder is accepted; a relative "Scans" is refused. Empty
    /// input quietly shows the stored folder again.
    /// </summary>
    private void TakeTypedDestination()
    {
        string typed = (DestinationBox.Text ?? "").Trim().Trim('"');
        if (string.Equals(typed, App.Settings.Destination, StringComparison.Ordinal)) return;
        if (typed.Length > 0 && Path.IsPathFullyQualified(typed) && Directory.Exists(typed))
            SetDestination(Path.GetFullPath(typed));
        else
        {
            if (typed.Length > 0) SetStatus("There is no folder " + typed);
            ShowDestination();
        }
    }

    private void ShowFileName()
    {
        FileNameBox.Text = App.Settings.FileName;
        ShowNextFile();
    }

    /// <summary>
    /// Uses the text as typed, before it is saved, so the preview follows each keystroke. An empty
    /// or refused name shows a dash, and the extension comes from the saved format.
    /// </summary>
    private void ShowNextFile()
    {
        string? name = Typed(FileNameBox.Text ?? "");
        if (name is null || Refusal(name) is not null)
        { NextFileText.Text = "—"; return; }
        var (first, second) = PictureFiles.NextTwo(App.Settings.Destination, name, PictureFormat.From(App.Settings).Extension);
        NextFileText.Text = $"{first}, then {second}";
    }

    /// <summary>
    /// Trims whitespace, then trailing dots and spaces: "page 01. " becomes "page 01". Returns null
    /// if nothing is left, as with "..".
    /// </summary>
    private static string? Typed(string text)
    {
        string name = text.Trim().TrimEnd('.', ' ');
        return name.Length == 0 ? null : name;
    }

    /// <summary>
    /// Returns null when the name is acceptable, otherwise the message to show.
    /// </summary>
    private static string? Refusal(string name) =>
        name.IndexOfAny(Forbidden) < 0 ? null : "A file name cannot hold \\ / : * ? \" < > |";

    /// <summary>
    /// On a refusal the stored name is shown again. Settings are saved only when the name really
    /// changes. The box always ends up showing the cleaned name.
    /// </summary>
    private void TakeTypedFileName()
    {
        string? name = Typed(FileNameBox.Text ?? "");
        if (name is null) { SetStatus("A file name is needed"); ShowFileName(); return; }
        if (Refusal(name) is { } refusal) { SetStatus(refusal); ShowFileName(); return; }
        if (name != App.Settings.FileName)
        {
            App.Settings.FileName = name;
            App.SaveSettings();
        }
        ShowFileName();
    }

    /// <summary>
    /// The three tools call this as a gate. It returns the stored folder only if it exists;
    /// otherwise it reports why and returns null.
    /// </summary>
    private string? Destination()
    {
        string destination = App.Settings.Destination;
        if (Directory.Exists(destination)) return destination;
        SetStatus(destination.Length == 0 ? "Choose a destination first" : "There is no folder " + destination);
        return null;
    }

    private static ScanDriver Scanners => _scanners ??= new ScanDriver();

    /// <summary>
    /// After the dialog closes, the file name is reloaded from settings and the preview redrawn.
    /// The count uses the singular for exactly one picture.
    /// </summary>
    private async void OnScan(object? sender, RoutedEventArgs e)
    {
        if (Destination() is null) return;
        var window = new ScanWindow(new ScanHost(), Scanners) { ListenForButton = ScanDriver.Button };
        await window.ShowDialog(this);
        ShowFileName();
        if (window.Written > 0)
            SetStatus(window.Written == 1 ? "1 picture scanned" : $"{window.Written} pictures scanned");
    }

    /// <summary>
    /// The preview is recomputed after the dialog, because it depends on the destination folder's
    /// contents.
    /// </summary>
    private async void OnStitch(object? sender, RoutedEventArgs e)
    {
        if (Destination() is null) return;
        await new StitchWindow(new StitchHost()).ShowDialog(this);
        ShowNextFile();
    }

    /// <summary>
    /// Recomputes the preview after the album closes, for the same reason as after stitching.
    /// </summary>
    private async void OnAlbum(object? sender, RoutedEventArgs e)
    {
        if (Destination() is not { } destination) return;
        await new AlbumWindow(destination).ShowDialog(this);
        ShowNextFile();
    }

    /// <summary>
    /// TIFF shows the three compression rows, PDF shows its compression row, and Quality appears
    /// for JPG or for PDF with JPG compression. For PNG nothing applies, so the whole grid hides.
    /// For example, PDF with Lossless shows only the compression row.
    /// </summary>
    private void ShowFormat()
    {
        _showingFormat = true;
        AppSettings settings = App.Settings;
        FormatBox.SelectedIndex = (int)settings.Format;
        Select(BlackWhiteBox, settings.TiffBlackWhite.ToString());
        Select(GreyBox, settings.TiffGrey.ToString());
        Select(ColourBox, settings.TiffColour.ToString());
        Select(PdfBox, settings.PdfCompression.ToString());
        QualityBox.Text = settings.JpgQuality.ToString(CultureInfo.InvariantCulture);
        bool tiff = settings.Format == FileFormat.Tiff;
        bool pdf = settings.Format == FileFormat.Pdf;
        bool quality = settings.Format == FileFormat.Jpg || pdf && settings.PdfCompression == PdfCompression.Jpg;
        Show(tiff, BlackWhiteLabel, BlackWhiteBox, GreyLabel, GreyBox, ColourLabel, ColourBox);
        Show(pdf, PdfLabel, PdfBox);
        Show(quality, QualityLabel, QualityBox);
        FormatOptions.IsVisible = tiff || pdf || quality;
        _showingFormat = false;
        ShowNextFile();
    }

    private static void Show(bool shown, params Control[] controls)
    {
        foreach (Control control in controls) control.IsVisible = shown;
    }

    /// <summary>
    /// An index below zero means nothing is selected and is ignored. ShowFormat then updates the
    /// visible rows and the preview's extension.
    /// </summary>
    private void OnFormatChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_showingFormat || FormatBox.SelectedIndex < 0) return;
        App.Settings.Format = (FileFormat)FormatBox.SelectedIndex;
        App.SaveSettings();
        ShowFormat();
    }

    /// <summary>
    /// All three boxes are read on any change, so settings always match what is shown. Visibility
    /// and extension do not depend on these values, so ShowFormat is not called.
    /// </summary>
    private void OnTiffChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_showingFormat) return;
        App.Settings.TiffBlackWhite = Enum.Parse<TiffCompression>(TagOf(BlackWhiteBox));
        App.Settings.TiffGrey = Enum.Parse<TiffCompression>(TagOf(GreyBox));
        App.Settings.TiffColour = Enum.Parse<TiffCompression>(TagOf(ColourBox));
        App.SaveSettings();
    }

    /// <summary>
    /// ShowFormat runs again because choosing JPG compression makes the Quality row appear.
    /// </summary>
    private void OnPdfChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_showingFormat) return;
        App.Settings.PdfCompression = Enum.Parse<PdfCompression>(TagOf(PdfBox));
        App.SaveSettings();
        ShowFormat();
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces, separators and decimals, so "80" passes but "+80",
    /// "80.5" and "0" fail. The last line always rewrites the box from settings, so rejected text
    /// reverts.
    /// </summary>
    private void TakeTypedQuality()
    {
        if (int.TryParse((QualityBox.Text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int quality)
            && quality is >= 1 and <= 100)
        {
            if (quality != App.Settings.JpgQuality)
            {
                App.Settings.JpgQuality = quality;
                App.SaveSettings();
            }
        }
        else SetStatus("Quality is a whole number from 1 to 100");
        QualityBox.Text = App.Settings.JpgQuality.ToString(CultureInfo.InvariantCulture);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Equality means Ctrl alone: Ctrl+Shift+O does not match.
        if (e.Key == Key.O && e.KeyModifiers == KeyModifiers.Control)
        {
            OnOpenFolder(sender, e);
            e.Handled = true;
        }
    }

    private async void OnMenuSettings(object? sender, RoutedEventArgs e)
    {
        // The dialog returns a bool, and only true reports that settings were saved.
        if (await new SettingsWindow().ShowDialog<bool>(this)) SetStatus("Settings saved");
    }

    /// <summary>
    /// Placement and settings are saved only when App.Started is set, matching the restore in the
    /// constructor.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (!App.Started) return;
        WindowPlacement.Save(this);
        App.SaveSettings();
    }
}
