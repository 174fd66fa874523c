using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using ScanApp.Infrastructure;

namespace ScanApp.Dialogs;

// The pictures in a folder as thumbnails – to turn them and to send the ones that
// aren't wanted to the Recycle Bin.
public sealed class AlbumWindow : Window
{
    /// <summary>
    /// For example, 8 cores give 4 readers, 2 cores give 1 and 16 cores give 4.
    /// </summary>
    private static readonly int MostReaders = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    private readonly Album _album;

    // The grid the pictures are laid out in – null until it is in the visual tree.
    private ThumbnailFlowPanel? _panel;

    // A reason for the status line that isn't a count – cleared by the next choice.
    private string? _said;
    private readonly Button SaveButton;
    private readonly Button TurnLeftButton;
    private readonly Button TurnRightButton;
    private readonly Button Turn180Button;
    private readonly Button DeleteButton;
    private readonly Button ResetButton;
    private readonly Slider SizeSlider = new()
    {
        Minimum = 80,
        Maximum = 320,
        SmallChange = 20,
        LargeChange = 40,
        Width = 150,
        Focusable = false,
        IsSnapToTickEnabled = false,
        Margin = new Thickness(8, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };
    // The pictures themselves, for keyboard and mouse.
    private readonly ItemsControl Pictures = new()
    {
        Focusable = true,
        Margin = new Thickness(12, 8, 0, 8),
    };
    // The pictures scroll, so a long frame doesn't need a long window.
    private readonly ScrollViewer Scroller = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
    private readonly TextBlock EmptyText = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        IsVisible = false,
    };
    private readonly TextBlock StatusText = new() { TextTrimming = TextTrimming.CharacterEllipsis };

    // The pictures waiting for their thumbnails, last wanted first, and how many
    // readers are working through them – at most half the cores, and no more than four.
    private readonly Stack<AlbumPicture> _wanted = [];
    private int _readers;
    private int _saves;   // counted, so a thumbnail read from before a save is not kept
    // Limits how much memory the decoding takes at the same time.
    private readonly MemoryGate _gate = MemoryGate.ForThisMachine();
    // Cancelled when the window closes, so a thumbnail still being decoded doesn't
    // carry on reading files after the window is gone.
    private readonly CancellationTokenSource _closed = new();

    // Whether a folder has a Recycle Bin – where deletion sends the files.
    public Func<string, bool> HasRecycleBin { get; } = RecycleBin.Has;

    public AlbumWindow(string folder)
    {
        Title = "Album — " + folder;
        Width = 1240;
        Height = 880;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        SaveButton = Views.Build.RibbonButton("Save", "icSave",
            "Write the turns and send the deleted pictures to the " + RecycleBin.Name + " (Ctrl+S)", async (_, _) => await SaveChangesAsync());
        TurnLeftButton = Views.Build.RibbonButton("Turn left", "icTurnLeft",
            "A quarter turn anticlockwise (Ctrl+Shift+R)", (_, _) => Turn(3));
        TurnRightButton = Views.Build.RibbonButton("Turn right", "icTurnRight",
            "A quarter turn clockwise (Ctrl+R)", (_, _) => Turn(1));
        Turn180Button = Views.Build.RibbonButton("Turn 180°", "icTurn180",
            "Half a turn", (_, _) => Turn(2));
        DeleteButton = Views.Build.RibbonButton("Delete", "icTrash",
            "Send to the " + RecycleBin.Name + " when saved (Del)", async (_, _) => await DeleteAsync());
        ResetButton = Views.Build.RibbonButton("Reset", "icRestore",
            "Back as they are on disk", OnReset);

        _album = new Album(folder);

        Build();

        Pictures.ItemsSource = _album.Pictures;
        EmptyText.Text = "No pictures in " + folder;
        // The stored size is clamped to the slider's 80–320 range, so 500 becomes 320.
        SizeSlider.Value = Math.Clamp(App.Settings.AlbumThumbSize, (int)SizeSlider.Minimum, (int)SizeSlider.Maximum);
        SizeSlider.ValueChanged += (_, _) => ShowSize();
        // This sets only the pictures' cells now. The panel's item sizes follow when the panel
        // attaches.
        ShowSize();
        ShowState();

        Opened += (_, _) => Pictures.Focus();
        Closing += OnClosing;
        // Tunnel, so the window sees the keys before the focused control or the scroller can take
        // the arrows and page keys.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    private void Build()
    {
        var saveGroup = Views.Build.Group("Album", SaveButton);
        var turnGroup = Views.Build.Group("Turn", TurnLeftButton, TurnRightButton, Turn180Button);
        var editGroup = Views.Build.Group("Edit", DeleteButton, ResetButton);

        // A small square and a large one either side of the slider.
        var smaller = new Rectangle { Width = 8, Height = 8, StrokeThickness = 1.2, VerticalAlignment = VerticalAlignment.Center }.Use(Shape.StrokeProperty, "MutedTextBrush");
        var larger = new Rectangle { Width = 16, Height = 16, StrokeThickness = 1.2, VerticalAlignment = VerticalAlignment.Center }.Use(Shape.StrokeProperty, "MutedTextBrush");
        ToolTip.SetTip(SizeSlider, "How large the thumbnails are");
        var size = Views.Build.Columns("Auto,Auto,Auto", smaller, SizeSlider, larger);
        size.VerticalAlignment = VerticalAlignment.Center;
        size.Margin = new Thickness(8, 0);
        var sizeGroup = Views.Build.Group("Size", size);

        var ribbon = Views.Build.Ribbon(null, saveGroup, turnGroup, editGroup, sizeGroup);

        Pictures.ItemsPanel = new FuncTemplate<Panel>(() =>
        {
            var panel = new ThumbnailFlowPanel();
            // The template makes the panel, so it is only known once attached. Its sizes are
            // applied then.
            panel.AttachedToVisualTree += (_, _) => { _panel = panel; ShowSize(); };
            return panel;
        });
        // Each picture is shown as a card.
        Pictures.ItemTemplate = new FuncDataTemplate<AlbumPicture>((_, _) => new Card(this));
        Scroller.Content = Pictures;
        // A press that doesn't land on a card clears the selection – like Explorer's
        // empty space. Seen on the way down, before the card's own press.
        Scroller.AddHandler(PointerPressedEvent, OnPaneDown, RoutingStrategies.Tunnel);

        EmptyText.Use(TextBlock.ForegroundProperty, "MutedTextBrush");
        StatusText.Use(TextBlock.ForegroundProperty, "MutedTextBrush");

        var content = new Grid();
        content.Children.Add(Scroller);
        content.Children.Add(EmptyText);

        Content = Views.Build.Shell(ribbon, content, Views.Build.StatusBar(StatusText));
    }

    // -- What's shown -------------------------------------------------------

    private void ShowState()
    {
        bool selected = _album.SelectedCount > 0;
        TurnLeftButton.IsEnabled = selected;
        TurnRightButton.IsEnabled = selected;
        Turn180Button.IsEnabled = selected;
        DeleteButton.IsEnabled = selected;
        ResetButton.IsEnabled = selected;
        SaveButton.IsEnabled = _album.HasChanges;

        EmptyText.IsVisible = _album.Pictures.Count == 0;
        StatusText.Text = _said ?? _album.Status();
    }

    /// <summary>
    /// Rounded so cells are whole pixels. The same value is stored as an int on close.
    /// </summary>
    private double Cell => Math.Round(SizeSlider.Value);

    private void ShowSize()
    {
        foreach (var picture in _album.Pictures)
            picture.Cell = Cell;
        // The cell, plus the border around it and the room the file name needs.
        if (_panel is null) return;
        // For example, a cell of 160 gives items 176 wide and 196 high.
        _panel.ItemWidth = Cell + 16;
        _panel.ItemHeight = Cell + 16 + 20;
    }

    // -- Thumbnails ---------------------------------------------------------

    // A thumbnail is wanted – read the cache if there is one, otherwise decode and
    // write one.
    private void Want(AlbumPicture picture)
    {
        // A picture is never queued twice. An unreadable one is not tried again until a save
        // clears the flag.
        if (picture.Thumbnail is not null || picture.Queued || picture.Unreadable || _closed.IsCancellationRequested) return;
        picture.Queued = true;
        _wanted.Push(picture);
        // The picture stays on the stack, and a running reader will pop it.
        if (_readers >= MostReaders) return;
        // Counted before the reader starts; the reader takes itself off the count in its finally.
        _readers++;
        _ = ReadThumbnailsAsync();
    }

    // Thumbnails are wanted for the pictures scrolled to, not all of them. The readers
    // take the last wanted first, so the pictures just scrolled to come soonest.
    private async Task ReadThumbnailsAsync()
    {
        try
        {
            // Only the decode runs on the thread pool. The loop resumes on the UI thread after
            // each await, so _wanted, _readers and the pictures are only touched there.
            while (_wanted.Count > 0 && !_closed.IsCancellationRequested)
            {
                var picture = _wanted.Pop();
                // Scrolled out of view since it was queued – let it be queued again when shown.
                if (!picture.Shown) { picture.Queued = false; continue; }

                string path = picture.Path;
                // The save count is taken before the read. If a save lands meanwhile, the bitmap
                // may be of the old file, so it is dropped and wanted again.
                int saves = _saves;
                Bitmap? thumbnail = null;
                try { thumbnail = await Task.Run(() => ReadThumbnailAsync(path, _closed.Token)); }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { Serilog.Log.Warning(ex, "Album: no thumbnail for {Path}", path); picture.Unreadable = true; }

                picture.Queued = false;
                if (saves != _saves) { Want(picture); continue; }
                // The picture must still be shown and still at the same path, or the bitmap is not
                // kept.
                if (thumbnail is not null && picture.Shown && picture.Path == path)
                    picture.Thumbnail = thumbnail;
            }
        }
        finally { _readers--; }
    }

    // Only the decoding goes through the memory gate – a cached thumbnail is small.
    private async Task<Bitmap?> ReadThumbnailAsync(string path, CancellationToken token)
    {
        // A hit reads the file back without decoding and no new file is written.
        string cache;
        // The cache check comes first, so a cached thumbnail never waits on the memory gate.
        if (ThumbnailCache.IsCached(path)) cache = ThumbnailCache.GetOrCreate(path);
        else using (await _gate.EnterAsync(MemoryGate.CostOf(path), token))
            cache = ThumbnailCache.GetOrCreate(path);
        return ByPixels(cache);
    }

    // Reads a picture file into a bitmap, at full depth.
    internal static Bitmap ByPixels(string file)
    {
        Raster raster;
        // FileShare.ReadWrite lets a file that another process holds open for writing still be
        // read.
        using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            raster = PictureFile.Decode(stream).ToRaster(deep: true);
        return PictureBitmap.From(raster);
    }

    // -- Selecting + opening ------------------------------------------------

    // A click on a picture – ctrl adds to the selection and shift extends it to the
    // range; a double click opens it.
    internal async void ClickOn(AlbumPicture picture, KeyModifiers keys, int clicks)
    {
        // The mouse has taken the picture – the arrows are looking from there on.
        Pictures.Focus();
        // Opening waits until the picture window is closed, the same as it does for
        // a keyboard Enter.
        if (clicks == 2) { await OpenAsync(picture); return; }
        _said = null;
        // IndexOf finds the picture's own position, which is what the album's click works by.
        _album.Click(_album.Pictures.IndexOf(picture), keys.HasFlag(KeyModifiers.Control), keys.HasFlag(KeyModifiers.Shift));
        ShowState();
    }

    // A press on the pane rather than on a picture – Explorer deselects the lot.
    private void OnPaneDown(object? sender, PointerPressedEventArgs e)
    {
        // Whatever has been pressed, the arrows are looking from the pane.
        Pictures.Focus();
        // Walks up from what was pressed as far as the scroller.
        for (var visual = e.Source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            // On the scroll bar, or a card – whatever else there is, the card's own
            // press looks after it.
            if (visual is ScrollBar or Card) return;
            if (visual == Scroller) break;
        }
        // A press on empty space with ctrl or shift held keeps the selection.
        if (e.KeyModifiers != KeyModifiers.None) return;
        _said = null;
        _album.SelectNone();
        ShowState();
    }

    // Where an arrow or Home or End leads.
    private int Target(Key key)
    {
        int last = _album.Pictures.Count - 1;
        int current = _album.Current;
        // With no current picture, End goes to the last one and every other key to the first.
        // Press only gets here with at least one picture, so last is never -1.
        if (current < 0) return key == Key.End ? last : 0;

        return key switch
        {
            Key.Left => Math.Max(0, current - 1),
            Key.Right => Math.Min(last, current + 1),
            Key.Home => 0,
            Key.End => last,
            Key.Up => Rows(current, -1, 1),
            Key.Down => Rows(current, 1, 1),
            Key.PageUp => Rows(current, -1, RowsInView(current)),
            Key.PageDown => Rows(current, 1, RowsInView(current)),
            _ => current,
        };
    }

    // The index a number of rows away – found from where the panel actually put each
    // card, the one nearest the middle of the card being left.
    private int Rows(int from, int direction, int rows)
    {
        // Before the panel exists there are no positions, so the move stays put.
        if (_panel is null) return from;
        int index = from;
        for (int row = 0; row < rows; row++)
        {
            var here = _panel.RectOf(index);
            double mid = here.Left + here.Width / 2;
            int found = -1;
            // The nearest row beyond the current one, and the card in it nearest the middle.
            double movingTo = direction < 0 ? double.MinValue : double.MaxValue;
            double nearest = double.MaxValue;
            for (int i = 0; i < _album.Pictures.Count; i++)
            {
                var rect = _panel.RectOf(i);
                // A card with no width has not been laid out, and it is left out.
                if (rect.Width <= 0) continue;
                // Beyond means wholly above the current card's top, or wholly below its bottom.
                bool beyond = direction < 0 ? rect.Bottom <= here.Top : rect.Top >= here.Bottom;
                if (!beyond) continue;
                // Tops within half a pixel count as one row.
                bool further = direction < 0 ? rect.Top > movingTo + 0.5 : rect.Top < movingTo - 0.5;
                bool same = Math.Abs(rect.Top - movingTo) <= 0.5;
                double apart = Math.Abs(rect.Left + rect.Width / 2 - mid);
                // A card is kept when its row is nearer than the one found so far, or when it is
                // in that row and nearer the middle.
                if (!further && !(same && apart < nearest)) continue;
                found = i; movingTo = rect.Top; nearest = apart;
            }
            // When there is no row beyond, the move stops, so PageDown near the end stops on the
            // last row reached.
            if (found < 0) break;
            index = found;
        }
        return index;
    }

    // How many rows of thumbnails fit on screen – at least one.
    private int RowsInView(int index)
    {
        if (_panel is null) return 1;
        // For example, cards 197 high in a 600-high viewport give 600 / 200, that is 3 rows.
        double row = _panel.RectOf(index).Height + 3;
        return Math.Max(1, (int)(Scroller.Viewport.Height / row));
    }

    // -- The ribbon ---------------------------------------------------------

    // Turns the selected pictures; the ones that can't be turned are skipped and
    // said in the status line.
    private void Turn(int quarters)
    {
        if (_album.SelectedCount == 0) return;
        var skipped = _album.Turn(quarters);
        // The skipped pictures are grouped by reason, one sentence each, such as "Not turned,
        // <reason>: a.jpg, b.jpg."
        _said = skipped.Count == 0 ? null : string.Join(" ", [.. skipped
            .GroupBy(r => r.Why).Select(g => $"Not turned, {g.Key}: {Names(g.Select(r => r.Picture))}.")]);
        ShowState();
    }

    private static string Names(IEnumerable<AlbumPicture> pictures)
    {
        var names = pictures.Select(p => p.Name).ToList();
        // For example, five names read "a, b, c and 2 more".
        return names.Count <= 3 ? string.Join(", ", names)
            : string.Join(", ", names.Take(3)) + $" and {names.Count - 3} more";
    }

    // Send to the Recycle Bin when saved – nothing is deleted here. With no Recycle
    // Bin there is nothing to send to, and sending is deletion.
    private async Task DeleteAsync()
    {
        if (_album.SelectedCount == 0) return;
        // This is checked before anything is marked, so nothing in the album changes when it
        // fails.
        if (!HasRecycleBin(_album.Folder))
        {
            await MessageDialog.ShowAsync(this, "Album", "Delete is not possible here",
                _album.Folder + " has no " + RecycleBin.Name + ", so a deleted picture would be gone for good. Nothing is deleted.");
            return;
        }
        _said = null;
        _album.Delete();
        ShowState();
    }

    private void OnReset(object? sender, RoutedEventArgs e)
    {
        _said = null;
        _album.Reset();
        ShowState();
    }

    // -- Saving -------------------------------------------------------------

    // The question before overwriting – null asks with a dialog.
    public Func<string, string, Task<bool>>? AskToOverwrite { get; }

    // How the picture window is shown – null shows it as this window's dialog.
    public Func<PictureWindow, Task>? ShowPicture { get; }

    // Asks before a save that overwrites the turned pictures.
    private async Task<bool> AskOverwriteAsync(string heading, string message) =>
        await MessageDialog.AskAsync(this, "Album", heading, message,
            confirm: "Overwrite", cancel: "Cancel") == Answer.Confirm;

    // Re-entry is refused – a second click, or Ctrl+S, while a save is still under
    // way gets false.
    private bool _saving;

    internal async Task<bool> SaveChangesAsync()
    {
        // Nothing to save counts as saved, so closing goes ahead.
        if (!_album.HasChanges) return true;
        // false while a save runs, so a close waiting on it stays open.
        if (_saving) return false;
        _saving = true;
        try { return await SaveAsync(); }
        finally { _saving = false; }
    }

    private async Task<bool> SaveAsync()
    {
        var overwritten = _album.Pictures.Where(p => p.Turn != 0 && !p.Deleted).Select(p => p.Name).ToList();
        if (overwritten.Count > 0)
        {
            // More than ten names show the first nine and "and N more", ten lines in all. Exactly
            // ten are listed in full.
            var list = overwritten.Count > 10
                ? [.. overwritten.Take(9), $"and {overwritten.Count - 9} more"] : overwritten;
            string heading = overwritten.Count == 1 ? "Overwrite " + list[0] + "?" : $"Overwrite {overwritten.Count} pictures?";
            // Declining leaves every change, turns and deletions alike, unsaved.
            if (!await (AskToOverwrite ?? AskOverwriteAsync)(heading, string.Join("\r\n", list)))
            {
                _said = null;
                ShowState();
                return false;
            }
        }

        Album.Saved? saved = null;
        var dialog = ProgressDialog.Determinate(this, "Saving", async (progress, token) =>
        {
            var relay = new Relay(progress);
            // Album.Save runs off the UI thread. saved stays null when the save is cancelled or
            // throws.
            saved = await Task.Run(() => _album.Save(relay, token, TurnFile, SendFile), token);
        });
        await dialog.RunAsync();

        // The pictures the save touched lose their thumbnails – the next reader
        // makes new ones from whatever is on disk by then.
        _saves++;
        foreach (var picture in _album.Took())
        {
            picture.Thumbnail = null;
            // Cleared so a file that failed before is tried again.
            picture.Unreadable = false;
            if (picture.Shown) Want(picture);
        }

        if (dialog.Error is Exception error)
        {
            Serilog.Log.Error(error, "Album: Save stopped");
            await MessageDialog.ShowAsync(this, "Album", "Save stopped", error.Message);
        }
        if (saved is { Failed: { Count: > 0 } failed })
            await MessageDialog.ShowAsync(this, "Album",
                failed.Count == 1 ? "1 picture is not saved" : $"{failed.Count} pictures are not saved",
                string.Join("\r\n", failed.Select(f => f.Picture.Name + ": " + f.Why)));

        // A save that threw, or gave no result, is reported as cancelled.
        _said = saved is { } && dialog.Error is null ? Said(saved) : "Save cancelled. " + _album.Status();
        Serilog.Log.Information("Album: {Said}", _said);
        ShowState();
        // true only when nothing is left unsaved, so a partial save keeps the window open on
        // close.
        return !_album.HasChanges;
    }

    // What a finished save says in the status line.
    private static string Said(Album.Saved saved)
    {
        var parts = new List<string>();
        if (saved.Turned > 0) parts.Add($"{saved.Turned} turned");
        if (saved.Sent > 0) parts.Add($"{saved.Sent} sent to the {RecycleBin.Name}");
        string said = parts.Count == 0 ? "Nothing saved." : "Saved: " + string.Join(", ", parts) + ".";
        foreach (var (picture, why) in saved.Trimmed)
            said += $" {picture.Name}: {why}.";
        return said;
    }

    // How a single file is turned – null leaves it to the album.
    public Func<string, int, string>? TurnFile { get; }

    // How a file is sent away – null leaves it to the album.
    public Action<string>? SendFile { get; }

    // The close-time question – null asks with a dialog.
    public Func<Task<Answer>>? AskToSave { get; }

    private Task<Answer> AskSaveAsync() => MessageDialog.AskAsync(this, "Album",
        "Save the changes?", _album.NotSaved(),
        confirm: "Save", alternative: "Don't save", cancel: "Cancel");

    // Opens a picture in its own window and waits for it to close.
    internal async Task OpenAsync(AlbumPicture picture)
    {
        if (!_album.Pictures.Contains(picture)) return;

        var window = new PictureWindow(_album, picture);
        await (ShowPicture ?? (w => w.ShowDialog(this)))(window);

        // A thumbnail let go of while the picture window was open is read again.
        if (_album.Pictures.Contains(picture) && picture.Thumbnail is null && picture.Shown)
            Want(picture);
        _said = null;
        ShowState();
        Pictures.Focus();
    }

    // Unsaved changes are asked about before the window goes; a save that fails
    // keeps it open.
    private bool _mayClose;

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_album.HasChanges && !_mayClose)
        {
            // The handler is async, so the close is cancelled before the first await. The window
            // is closed again later with _mayClose set.
            e.Cancel = true;
            // A save already under way keeps the window open without asking a second time.
            if (_saving) return;
            var answer = await (AskToSave ?? AskSaveAsync)();
            // "Don't save" closes with the changes dropped. Save closes only if the save leaves
            // nothing unsaved.
            bool stay = answer == Answer.Cancel || (answer == Answer.Confirm && !await SaveChangesAsync());
            if (stay) return;
            _mayClose = true;
            Close();
            return;
        }
        // Reached only when really closing, so the readers and gate waits stop here.
        _closed.Cancel();
        App.Settings.AlbumThumbSize = (int)Cell;
        if (App.Started) App.SaveSettings();
    }

    // -- The mouse and the keys ---------------------------------------------

    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // A key typed in a text box isn't about the pictures.
        if (e.Source is TextBox) return;
        var action = Press(e.Key, e.KeyModifiers);
        if (action is null) return;
        // Handled is set before the await, because the event has gone on by the time the action
        // finishes.
        e.Handled = true;
        await action;
    }

    internal Task? Press(Key key, KeyModifiers keys)
    {
        bool control = keys.HasFlag(KeyModifiers.Control);
        bool shift = keys.HasFlag(KeyModifiers.Shift);

        switch (key)
        {
            case Key.R when control:
                // Ctrl+Shift+R turns anticlockwise, three quarters clockwise.
                Turn(shift ? 3 : 1);
                return Task.CompletedTask;
            case Key.A when control && !shift:
                _said = null;
                _album.SelectAll();
                ShowState();
                return Task.CompletedTask;
            case Key.Enter when keys == KeyModifiers.None:
                // A keyboard Enter opens the same way as a double click.
                return _album.Current >= 0 ? OpenAsync(_album.Pictures[_album.Current]) : null;
            case Key.S when control && !shift:
                return SaveChangesAsync();
            case Key.Space when control:
                _said = null;
                _album.ToggleCurrent();
                ShowState();
                return Task.CompletedTask;
            // With Alt held these keys are left alone, and so are they in an empty album.
            case Key.Home or Key.End or Key.Left or Key.Right or Key.Up or Key.Down or Key.PageUp or Key.PageDown
                when _album.Pictures.Count > 0 && !keys.HasFlag(KeyModifiers.Alt):
                int from = Target(key);
                _said = null;
                _album.MoveTo(from, control, shift);
                // Scrolled to, so the card for the new current picture is shown.
                _panel?.ScrollToIndex(from);
                ShowState();
                return Task.CompletedTask;
            case Key.Delete when keys == KeyModifiers.None:
                return DeleteAsync();
            case Key.Escape when keys == KeyModifiers.None:
                _said = null;
                _album.SelectNone();
                ShowState();
                return Task.CompletedTask;
            default:
                return null;
        }
    }

    // One picture in the album – the thumbnail, named, showing its turning and any
    // deletion. Single-clicked to select (ctrl, shift), double-clicked to open.
    private sealed class Card : Border
    {
        private readonly AlbumWindow _album;
        private readonly Grid _square;
        private readonly Image _image;
        private readonly Avalonia.Controls.Shapes.Path _unreadable;
        private readonly Avalonia.Controls.Shapes.Path _bin;
        private readonly Rectangle _wash;
        private readonly TextBlock _name;
        private AlbumPicture? _picture;
        private bool _over;

        public Card(AlbumWindow album)
        {
            _album = album;
            _square = new Grid();
            _image = new Image { Stretch = Stretch.Uniform, RenderTransformOrigin = RelativePoint.Center };
            _wash = new Rectangle { Opacity = 0.35, IsHitTestVisible = false };
            _name = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) };

            Padding = new Thickness(6);
            CornerRadius = new CornerRadius(3);
            BorderThickness = new Thickness(2);
            RenderOptions.SetBitmapInterpolationMode(_image, BitmapInterpolationMode.HighQuality);

            var unreadable = new Avalonia.Controls.Shapes.Path { Stroke = new SolidColorBrush(Color.FromArgb(80, 255, 0, 0), 1), StrokeThickness = 2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            _unreadable = unreadable.Use(Avalonia.Controls.Shapes.Path.DataProperty, "icUnprocessed");
            var bin = new Avalonia.Controls.Shapes.Path { StrokeThickness = 1.6, Width = 48, Height = 48, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            _bin = bin.Use(Avalonia.Controls.Shapes.Path.DataProperty, "icTrash")
                      .Use(Shape.StrokeProperty, "ErrorBrush");
            _wash.Use(Shape.FillProperty, "AccentBrush");
            _name.Use(TextBlock.ForegroundProperty, "TextPrimaryBrush");

            _square.Children.AddRange([_image, _unreadable, _bin, _wash]);
            var stack = new StackPanel();
            stack.Children.Add(_square);
            stack.Children.Add(_name);
            Child = stack;

            PointerEntered += (_, _) => Hover(true);
            PointerExited += (_, _) => Hover(false);
            PointerPressed += OnPressed;
        }

        // Backed by the item – the cell changes with the slider, and a picture opened
        // or deleted gets its own state without a row being redone by hand. Reads from
        // the data context itself, not the argument.
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            Take(DataContext as AlbumPicture);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            Take(null);
        }

        // A container can be recycled to another picture while still in the tree.
        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (this.IsAttachedToVisualTree()) Take(DataContext as AlbumPicture);
        }

        private void Take(AlbumPicture? picture)
        {
            // The same picture again does nothing, so the handler is never added twice.
            if (ReferenceEquals(picture, _picture)) return;
            // The card leaving a picture unhooks it, marks it not shown and lets its thumbnail go.
            // That keeps only the cards in the tree holding bitmaps, and a queued read for it is
            // skipped.
            if (_picture is { } was) { was.PropertyChanged -= OnChanged; was.Shown = false; was.Thumbnail = null; }
            _picture = picture;
            if (picture is null) return;
            picture.PropertyChanged += OnChanged;
            // The pictures being thumbnailed are the ones scrolled to – a large folder
            // needn't read every thumbnail straight away.
            picture.Shown = true;
            Show();
            _album.Want(picture);
        }

        private void OnChanged(object? sender, PropertyChangedEventArgs e) => Show();

        private void Hover(bool over) { _over = over; Show(); }

        private void Show()
        {
            if (_picture is not { } picture) return;
            _square.Width = _square.Height = picture.Cell;
            _name.MaxWidth = picture.Cell;

            _name.Text = picture.Label;
            _name.Opacity = picture.Deleted ? 0.5 : 1;
            _image.Source = picture.Thumbnail;
            _image.Opacity = picture.Deleted ? 0.3 : 1;
            // The turn is shown by rotating the image about its centre. The file itself changes
            // only on save.
            _image.RenderTransform = new RotateTransform(picture.Angle);
            _unreadable.IsVisible = picture.Unreadable;
            _bin.IsVisible = picture.Deleted;
            _wash.IsVisible = picture.Selected;
            this.Use(BorderBrushProperty, picture.Selected ? "AccentBrush" : "BorderBrush");
            this.Use(BackgroundProperty, _over ? "RowHoverBrush" : "SurfaceBrush");
        }

        private void OnPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button selects; any other press is not handled here.
            if (_picture is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            _album.ClickOn(_picture, e.KeyModifiers, e.ClickCount);
        }
    }

    // Turns the save's (index, count, current file) reports into the dialog's
    // caption and percent.
    private sealed class Relay(IProgress<ProgressReport> to) : IProgress<(int Index, int Count, string File)>
    {
        /// <summary>
        /// An empty file name gives no caption, and a count of 0 shows 100%. Index 2 of 5 for x.jpg
        /// reads "x.jpg (3 of 5)" at 40%.
        /// </summary>
        public void Report((int Index, int Count, string File) value) => to.Report(new ProgressReport(
            value.File.Length == 0 ? null : $"{value.File} ({value.Index + 1} of {value.Count})",
            value.Count == 0 ? 100 : 100.0 * value.Index / value.Count));
    }

}
