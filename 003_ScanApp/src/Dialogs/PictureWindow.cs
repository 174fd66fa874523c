using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Processing.Imaging.Codecs;
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Views;
using ScanApp.Infrastructure;
using ScanApp.Views;
using Serilog;
using Path = Avalonia.Controls.Shapes.Path;

namespace ScanApp.Dialogs;

/// <summary>
/// One picture of an album, worked on: turned, straightened or cropped, or marked to be deleted.
/// Every change holds until Save; Save writes it over the file, or sends the file to the Recycle Bin.
/// </summary>
public sealed partial class PictureWindow : Window
{
    private readonly Album _album;
    private readonly AlbumPicture _picture;
    private PictureEdit _edit;
    // Whether Save sends the picture to the Recycle Bin rather than keeping it.
    private bool _deleted;

    /// <summary>How many pictures the file holds; only a TIFF can hold more than one.</summary>
    private int _pages = 1;

    private string _said = "";
    /// <summary>
    /// Cancelled only when the window really closes, which stops a read still running.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    private Task _picturesRead = Task.CompletedTask;

    public PictureWindow(Album album, AlbumPicture picture)
    {
        _album = album;
        _picture = picture;
        // Starts from the turn the picture already holds, so a turn not yet saved is kept.
        _edit = PictureEdit.None.Turn(picture.Turn);
        _deleted = picture.Deleted;

        Title = picture.Name + " — Album";
        Width = 1240;
        Height = 880;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        SaveButton = Views.Build.RibbonButton("Save", "icSave", "Write the changes over the picture, or send it to the Recycle Bin (Ctrl+S)", async (_, _) => await SaveChangesAsync());
        // Three quarter turns clockwise are one anticlockwise.
        TurnLeftButton = Views.Build.RibbonButton("Turn left", "icTurnLeft", "A quarter turn anticlockwise (Ctrl+Shift+R)", (_, _) => Turn(3));
        TurnRightButton = Views.Build.RibbonButton("Turn right", "icTurnRight", "A quarter turn clockwise (Ctrl+R)", (_, _) => Turn(1));
        Turn180Button = Views.Build.RibbonButton("Turn 180°", "icTurn180", "Half a turn", (_, _) => Turn(2));
        RulerButton = Views.Build.RibbonTool("Ruler", "icRuler", "Drag a line along what should be level or upright (Shift+M)", (_, _) => TakeTool(PictureTool.Ruler));
        StraightenButton = Views.Build.RibbonButton("Straighten", "icLevel", "Turn the picture so the ruler lies level, or upright (Enter)", (_, _) => Straighten());
        CropFrameButton = Views.Build.RibbonTool("Crop frame", "icCropFrame", "Drag a frame round what to keep (Shift+C)", (_, _) => TakeTool(PictureTool.Crop));
        CropButton = Views.Build.RibbonButton("Crop", "icCrop", "Cut the picture to the frame (Enter)", (_, _) => Crop());
        DeleteButton = Views.Build.RibbonButton("Delete", "icTrash", "Send to the Recycle Bin when saved (Del)", async (_, _) => await DeleteAsync());
        ResetButton = Views.Build.RibbonButton("Reset", "icRestore", "Back as it is on disk", (_, _) => Reset());
        FitButton = Views.Build.RibbonButton("Fit", "icBox", "Show the whole picture (Ctrl+0)", (_, _) => View.ZoomToFit());
        FullButton = Views.Build.RibbonButton("1:1", "icSearch", "One screen dot per scanned dot (Ctrl+1)", (_, _) => View.ZoomToActual());

        Build();

        View.ViewChanged += (_, _) => ShowZoom();
        View.ToolsChanged += (_, _) => ShowState();
        // A picture that arrives with unsaved changes says so from the start.
        _said = picture.IsChanged ? Described() + " Not saved." : "";
        ShowState();

        // The read waits until the window is open, and the view takes the keyboard first, so
        // shortcuts work while it reads.
        Opened += async (_, _) =>
        {
            View.TakeKeyboard();
            await ReadAsync();
        };
        Closing += OnClosing;
        // Tunnel lets the window see a key before the picture view below it can take it.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    private void Build()
    {
        var ribbon = Views.Build.Ribbon(null, Views.Build.Group("Picture", SaveButton),
                                   Views.Build.Group("Turn", TurnLeftButton, TurnRightButton, Turn180Button),
                                   Views.Build.Group("Straighten", RulerButton, StraightenButton),
                                   Views.Build.Group("Crop", CropFrameButton, CropButton),
                                   Views.Build.Group("Edit", DeleteButton, ResetButton),
                                   Views.Build.Group("Zoom", FitButton, FullButton));

        DeletedMark.Use(Path.DataProperty, "icTrash").Use(Shape.StrokeProperty, "ErrorBrush");
        var canvas = new Grid();
        canvas.Children.Add(View);
        canvas.Children.Add(DeletedMark);

        StatusText.Use(TextBlock.ForegroundProperty, "MutedTextBrush");
        SizeText.Use(TextBlock.ForegroundProperty, "MutedTextBrush");
        ZoomText.Use(TextBlock.ForegroundProperty, "MutedTextBrush");
        DockPanel.SetDock(ZoomText, Dock.Right);
        DockPanel.SetDock(SizeText, Dock.Right);

        Content = Views.Build.Shell(ribbon, canvas, Views.Build.StatusBar(new DockPanel { Children = { ZoomText, SizeText, StatusText } }));
    }

    /// <summary>Whether there is an edit or a delete that Save would carry out.</summary>
    public bool HasChanges => !_edit.IsEmpty || _deleted;

    private readonly Button SaveButton;

    private readonly Button TurnLeftButton;

    private readonly Button TurnRightButton;

    private readonly Button Turn180Button;

    private readonly ToggleButton RulerButton;

    private readonly Button StraightenButton;

    private readonly ToggleButton CropFrameButton;

    private readonly Button CropButton;

    private readonly Button DeleteButton;

    private readonly Button ResetButton;

    private readonly Button FitButton;

    private readonly Button FullButton;

    private readonly PictureView View = new();

    // A bin mark over the picture, hidden at first.
    private readonly Path DeletedMark = new()
    {
        StrokeThickness = 2.5,
        Width = 96,
        Height = 96,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
        IsVisible = false
    };

    private readonly TextBlock StatusText = new() { TextTrimming = TextTrimming.CharacterEllipsis };

    private readonly TextBlock SizeText = new() { Margin = new Avalonia.Thickness(16, 0, 0, 0) };

    private readonly TextBlock ZoomText = new() { Margin = new Avalonia.Thickness(16, 0, 0, 0) };

    private Task Read
    {
        set => _picturesRead = value;
    }

    private Task ReadAsync() => Read = ReadPictureAsync();

    /// <summary>Reads the picture away from the window's thread and shows it with the edit as it stands.</summary>
    private async Task ReadPictureAsync()
    {
        var path = _picture.Path;
        StatusText.Text = "Reading " + _picture.Name + "…";
        try
        {
            var (shown, pages) = await Task.Run(() =>
            {
                // The page count is read on the same background thread, so the window's thread
                // never opens the file.
                return (PictureBitmap.From(PictureFile.Read(path, true)), Pages(path));
            }, _closed.Token);
            // The token only keeps the work from starting; a read already finished is still
            // dropped here once the window has closed.
            if (_closed.IsCancellationRequested) return;            // the window was left while it read
            _pages = pages;

            View.Show(shown, _edit);                    // the edit as it stands
            // The edit the view holds after showing, when it has one, becomes the held edit, so
            // Save writes what is on screen.
            _edit = View.Edited ?? _edit;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or InvalidDataException or
                                               ArgumentException or InvalidOperationException)
        {
            Log.Warning(exception, "Picture window: {Path} cannot be read", path);
            _said = _picture.Name + " cannot be read.";
        }
        catch (OperationCanceledException)
        {
            return;                                     // left while it was read
        }

        // Reached after a good read and after a read that failed, so the buttons follow either
        // way.
        ShowState();
    }

    /// <summary>How many pictures the file holds: more than one only for a TIFF.</summary>
    private static int Pages(string path)
    {
        // ".tif" as a prefix takes in ".tiff" as well.
        if (!System.IO.Path.GetExtension(path).StartsWith(".tif", StringComparison.OrdinalIgnoreCase)) return 1;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A TIFF in which no page is counted is still taken as one picture.
        return Math.Max(1, StoredPicture.TiffPages(stream).Kinds.Count);
    }

    /// <summary>Shows how the window stands: what can be done now, the tools in hand, the deleted mark, the status and the zoom.</summary>
    private void ShowState()
    {
        bool shown = View.Source is not null;
        // Save and Reset only work while there is something held to save or undo.
        SaveButton.IsEnabled = ResetButton.IsEnabled = HasChanges;
        TurnLeftButton.IsEnabled = TurnRightButton.IsEnabled = Turn180Button.IsEnabled = shown;
        RulerButton.IsEnabled = CropFrameButton.IsEnabled = shown;
        // Once marked, the picture cannot be marked again.
        DeleteButton.IsEnabled = shown && !_deleted;
        StraightenButton.IsEnabled = View.StraightenTurn is not null;
        CropButton.IsEnabled = View.CropPixels is not null;
        RulerButton.IsChecked = View.Tool == PictureTool.Ruler;
        CropFrameButton.IsChecked = View.Tool == PictureTool.Crop;
        DeletedMark.IsVisible = _deleted;
        StatusText.Text = _said;
        ShowZoom();
    }

    /// <summary>Shows the size of the picture as it is shown, and the zoom.</summary>
    private void ShowZoom()
    {
        if (View.Source is null)
        {
            SizeText.Text = ZoomText.Text = "";
            return;
        }
        var size = View.ShownSize;
        SizeText.Text = $"{size.Width:0} × {size.Height:0} pixels";
        ZoomText.Text = View.ZoomText;
    }

    /// <summary>How the picture stands, as a sentence: its edits, and whether it is to be deleted.</summary>
    private string Described()
    {
        var changes = _edit.Said;
        var said = (_deleted, changes.Length) switch
        {
            (true, 0)  => "deleted.",
            (true, _)  => changes + " and deleted.",
            (false, 0) => "as it is on disk.",
            _          => changes + "."
        };
        // Every case above is a sentence, never empty, so said[0] is there: "deleted." becomes
        // "Deleted.".
        return char.ToUpperInvariant(said[0]) + said[1..];
    }

    /// <summary>Says how the picture now stands.</summary>
    private void Changed()
    {
        // " Not saved." follows only while Save has something to do.
        _said = HasChanges ? Described() + " Not saved." : Described();
        ShowState();
    }

    /// <summary>Turns the picture by quarter turns clockwise, unless it cannot be turned losslessly.</summary>
    private void Turn(int quarters)
    {
        if (View.Source is null) return;
        // Only a lossless turn is asked about here; the page count matters to Straighten and Crop
        // alone.
        var cannot = LosslessTurn.Refusal(_picture.Path);
        if (cannot is not null)
        {
            _said = "Not turned, " + cannot + ".";
            ShowState();
            return;
        }
        Show(_edit.Turn(quarters));
    }

    /// <summary>The edited picture to show: the one Turn, Straighten or Crop made.</summary>
    private void Show(PictureEdit edit)
    {
        _edit = edit;
        View.Edit(edit);
        Changed();
    }

    /// <summary>Why an edit cannot be made, or null: a TIFF of several pages, or a picture that cannot be turned losslessly.</summary>
    private string? EditRefusal() => _pages > 1 ? "a TIFF of several pages" : LosslessTurn.Refusal(_picture.Path);

    /// <summary>Takes up the tool, or puts it down if it is already in hand; nothing before the picture has been read.</summary>
    private void TakeTool(PictureTool tool)
    {
        if (View.Source is null)                       // before the picture has been read: there is no ruler to draw on
        {
            ShowState();
            return;
        }
        View.Tool = View.Tool == tool ? PictureTool.None : tool;
        ShowState();
    }

    /// <summary>Squares the picture up along the ruler; the straight edges of what it is lie level, or upright, afterwards.</summary>
    private void Straighten()
    {
        if (View.Source is null || View.StraightenTurn is not { } turn) return;
        var cannot = EditRefusal();
        if (cannot is not null)
        {
            _said = "Not straightened, " + cannot + ".";
            // Drops the ruler or frame, since what it marks cannot be used.
            View.GiveUpTool();
            ShowState();
            return;
        }
        Show(_edit.Straighten(turn));
    }

    /// <summary>Keeps what the frame holds.</summary>
    private void Crop()
    {
        if (View.Source is null || View.CropPixels is not { } rectangle) return;
        var cannot = EditRefusal();
        if (cannot is not null)
        {
            _said = "Not cropped, " + cannot + ".";
            View.GiveUpTool();
            ShowState();
            return;
        }
        Show(_edit.Crop(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height));
    }

    /// <summary>
    /// Whether the folder's volume has a Recycle Bin. <see cref="DeleteAsync"/> asks it before it marks a picture.
    /// </summary>
    public Func<string, bool> HasRecycleBin { get; } = RecycleBin.Has;

    /// <summary>Marks the picture to be sent to the Recycle Bin when saved; nothing happens on disk until then.</summary>
    private async Task DeleteAsync()
    {
        if (View.Source is null || _deleted) return;        // nothing is shown yet, or there is nothing more to delete
        // The bin is looked for when the picture is marked, not when it is saved.
        if (!HasRecycleBin(_album.Folder))                  // without a bin the picture would be gone for good
        {
            await MessageDialog.ShowAsync(this, "Album", "Delete is not possible here",
                                   _album.Folder + " has no Recycle Bin, so a deleted picture would be gone for good. Nothing is deleted.");
            return;
        }
        _deleted = true;
        Changed();
    }

    /// <summary>Puts the picture back as it came from; nothing on disk was ever touched, so there is nothing to undo but what is held.</summary>
    private void Reset()
    {
        if (!HasChanges) return;
        _deleted = false;
        // The edit is made for the pixel size of the picture read; before any read there is no
        // size, so the empty edit is held.
        if (View.Source is { } shown) Show(PictureEdit.For(shown.PixelSize.Width, shown.PixelSize.Height));
        else { _edit = PictureEdit.None; Changed(); }             // nothing was read, so there is nothing to square up
    }

    /// <summary>Writes the edited picture over its file, returning what was trimmed off, or null; when unset, <see cref="EditedSave.Save"/> does.</summary>
    public Func<string, PictureEdit, string?>? SaveFile { get; }

    /// <summary>Sends a picture to be deleted; when unset, <see cref="RecycleBin.Send"/> does.</summary>
    public Action<string>? SendFile { get; }

    /// <summary>
    /// Saves what has been done, if anything has been done, and answers whether the window may close. One save at a time.
    /// </summary>
    internal async Task<bool> SaveChangesAsync()
    {
        if (!HasChanges) return true;
        // A second Save while one is pending answers false, so a close waiting on it stays open.
        if (_saving) return false;                          // one save at a time
        _saving = true;
        // Cleared in finally, so a save that throws does not block every later one.
        try { return await SaveAsync(); } finally { _saving = false; }
    }

    /// <summary>The save itself, which <see cref="SaveChangesAsync"/> does not start twice over.</summary>
    private async Task<bool> SaveAsync()
    {
        var path = _picture.Path;
        // Taken before any await, so the background work writes what was asked for even if the
        // window's state changes during the dialog.
        var edit = _edit;
        var send = _deleted;
        string? trimmed = null;                             // what the save trimmed off, if anything
        // A delete is not asked about again; only an overwrite is.
        if (!send && !await (AskToOverwrite ?? AskOverwriteAsync)("Overwrite " + _picture.Name + "?", Described()))
        {
            _said = Described() + " Not saved.";
            ShowState(); return false;
        }

        var dialog = ProgressDialog.WithStatus(this, "Saving", async (progress, token) =>
        {
            progress.Report(new ProgressReport(_picture.Name, null));
            // The token only stops the work before it starts; a send or a save already begun runs
            // to its end.
            await Task.Run(() =>
            {
                if (send)
                {
                    (SendFile ?? RecycleBin.Send)(path);
                }
                else
                {
                    trimmed = (SaveFile ?? EditedSave.Save)(path, edit);
                }
            }, token);
        });
        await dialog.RunAsync();

        // An error is looked at before a cancel, so a failed save is always reported.
        if (dialog.Error is { } problem)
        {
            Log.Warning(problem, "Picture window: {Path} not saved", path);
            await MessageDialog.ShowAsync(this, "Album", _picture.Name + " is not saved", problem.Message);
            _said = Described() + " Not saved.";
            ShowState();
            return false;
        }
        if (dialog.WasCancelled)
        {
            _said = "Save cancelled. " + Described() + " Not saved.";
            ShowState();
            return false;
        }

        _album.SavedAlone(_picture, send);   // what the folder has seen
        // Cleared because the file on disk is now a new picture.
        _picture.Thumbnail = null;           // the picture on disk is a new one
        _picture.Unreadable = false;
        Log.Information("Picture window: {Name} saved, {What}", _picture.Name, send ? "sent to the Recycle Bin" : edit.Said);

        // The file now carries the edit, so the held edit starts again from nothing.
        _edit = PictureEdit.None;
        _deleted = false;
        if (send)
        {
            // Lets the close go through without asking about changes.
            _sent = true;
            // When the save was asked for by closing, OnClosing calls Close itself afterwards.
            if (!_closing) Close();           // a picture sent away is closed here, unless the window is already closing
            return true;
        }

        _said = trimmed is null ? "Saved." : $"Saved. {_picture.Name}: {trimmed}.";
        // Read again so the window shows the file as saved; not awaited, the task is kept through
        // Read.
        _ = ReadAsync();
        return true;
    }

    /// <summary>Asks whether the file on disk is to be overwritten; when unset, the window asks.</summary>
    public Func<string, string, Task<bool>>? AskToOverwrite { get; }

    /// <summary>The question asked when <see cref="AskToOverwrite"/> is unset.</summary>
    private async Task<bool> AskOverwriteAsync(string heading, string message)
        => await MessageDialog.AskAsync(this, "Album", heading, message, "Overwrite", null, "Cancel") == Answer.Confirm;

    /// <summary>Asks about work not saved before closing; when unset, the window asks.</summary>
    public Func<Task<Answer>>? AskToSave { get; }

    /// <summary>Asks about what has not been saved.</summary>
    private Task<Answer> AskSaveAsync()
        => MessageDialog.AskAsync(this, "Album", "Save the changes?",
                           _picture.Name + ": " + Described(),
                           "Save", "Don't save", "Cancel");

    /// <summary>
    /// Handled is set before the await, since the key's routing carries on as soon as this handler
    /// first yields; set afterwards, it would come too late.
    /// </summary>
    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (Press(e.Key, e.KeyModifiers) is { } done)
        {
            e.Handled = true;
            await done;
        }
    }

    /// <summary>What one key does — the same as the ribbon buttons say. Null when the key is not one of these.</summary>
    internal Task? Press(Key key, KeyModifiers keys)
    {
        bool control = keys.HasFlag(KeyModifiers.Control), shift = keys.HasFlag(KeyModifiers.Shift),
             alt     = keys.HasFlag(KeyModifiers.Alt);
        switch (key)
        {
            // Ctrl+S with no Shift or Alt; Ctrl+R turns right, and turns left with Shift too.
            case Key.S: if (control && !shift && !alt) return SaveChangesAsync();              break;
            case Key.R: if (control && !alt) { Turn(shift ? 3 : 1); return Task.CompletedTask; } break;
            // Shift alone, so Ctrl+Shift+M or Alt+Shift+M does nothing.
            case Key.M: if (keys == KeyModifiers.Shift) { TakeTool(PictureTool.Ruler); return Task.CompletedTask; } break;
            case Key.C: if (keys == KeyModifiers.Shift) { TakeTool(PictureTool.Crop); return Task.CompletedTask; } break;
            case Key.Enter:
                // Enter works only while the tool in hand has something drawn.
                if (keys == KeyModifiers.None && View.Tool == PictureTool.Ruler && View.Ruler is not null) { Straighten(); return Task.CompletedTask; }
                if (keys == KeyModifiers.None && View.Tool == PictureTool.Crop && View.CropFrame is not null) { Crop(); return Task.CompletedTask; }
                break;
            case Key.Escape:
                if (keys == KeyModifiers.None && View.Tool != PictureTool.None)
                {
                    // Escape first gives up what the tool has drawn; when there is nothing to give
                    // up, the tool is put down.
                    if (!View.GiveUpTool()) View.Tool = PictureTool.None;
                    ShowState(); return Task.CompletedTask;
                }
                break;
            case Key.Delete: if (keys == KeyModifiers.None) return DeleteAsync();               break;
            case Key.D0: case Key.NumPad0: if (keys == KeyModifiers.Control) { View.ZoomToFit(); return Task.CompletedTask; }  break;
            case Key.D1: case Key.NumPad1: if (keys == KeyModifiers.Control) { View.ZoomToActual(); return Task.CompletedTask; } break;
            // Shift is allowed, so a + that is typed with Shift still zooms in.
            case Key.OemPlus: case Key.Add: if (!control && !alt) { View.ZoomIn(); return Task.CompletedTask; } break;
            case Key.OemMinus: case Key.Subtract: if (!control && !alt) { View.ZoomOut(); return Task.CompletedTask; } break;
        }

        // Null tells OnKeyDown to leave the key to the rest of the window.
        return null;
    }

    private bool _saving;

    private bool _sent;

    private bool _mayClose;

    private bool _closing;

    /// <summary>
    /// Cancel must be set before the first await, because the close is settled when this handler
    /// first returns; a later Close() then comes back through here.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (!_sent && !_mayClose && HasChanges)
        {
            e.Cancel = true;
            // A save is already under way, so this close is refused and nothing is asked.
            if (_saving) return;                            // already being decided: a second close has nothing to say
            var answer = await (AskToSave ?? AskSaveAsync)();
            // Set while the answer is carried out, so a delete done by this save leaves the
            // closing to this handler rather than calling Close again.
            _closing = true;                                // a delete the save carries out does not close the window a second time
            // Cancel keeps the window open, and so does a Save that fails or is cancelled; Don't
            // save closes it with the changes dropped.
            var keep = answer == Answer.Cancel || (answer == Answer.Confirm && !await SaveChangesAsync());
            _closing = false;
            if (keep) return;                               // left open
            // Lets the Close below through without asking a second time; it then reaches the
            // cancel of the read.
            _mayClose = true;                               // the asking is over; the same close now goes through
            Close();
            return;
        }

        // Reached only when the window really closes.
        _closed.Cancel();                                   // the read is not kept waiting on a picture that is gone
    }
}
