/*
 * Runs a scanning window: the user picks a scanner and a resolution, sets feeder and flatbed
 * options, and tunes picture adjustments, then scans into files that the host writes. OnLoaded
 * finds the scanners, LoadAbilitiesAsync reads what the chosen one can do, and Fill loads the
 * controls from those abilities and the saved settings. The scan buttons call BedAsync, FeedAsync
 * or PreviewAsync, and each runs between Begin and End around one CancellationTokenSource.
 * Decoding and writing run on the thread pool, and UI updates go back through the dispatcher.
 * Settings are shared through the host and saved on each change. The _filling flag keeps control
 * handlers quiet while code sets the controls.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Scanning;
using ArchiveTools.Shared.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Serilog;

namespace ArchiveTools.Shared.Dialogs;

/// <summary>Scans on the chosen scanner: a picture from the flatbed or a sheet from the feeder.</summary>
public partial class ScanWindow : Window
{
	/// <summary>
	/// Scanner lists cached per driver instance and shared by every window of this class, so
	/// reopening the window skips the search. An entry goes when its driver is collected, or when a
	/// search finds nothing.
	/// </summary>
	static readonly ConditionalWeakTable<IScanDriver, IReadOnlyList<ScannerInfo>> Found = new();
	/// <summary>
	/// The adjustments in force, replaced whole rather than changed in place. Adjusted and
	/// ShowProfiles compare them with ==, and each scan takes a copy of the reference when it
	/// starts.
	/// </summary>
	ScanAdjustments _adjustments = null!;
	/// <summary>The original bitmap of the flatbed, whose adjusted versions are shown as the sliders move.</summary>
	Raster? _bedRaw;
	/// <summary>
	/// Counts requests for an adjusted preview. A result whose number is no longer the latest is
	/// dropped, so a slow render cannot overwrite a newer one.
	/// </summary>
	int _previewAsked;
	/// <summary>
	/// Debounce timer for saving settings while sliders move; created on first use by SaveSoon.
	/// </summary>
	private DispatcherTimer? _saveSoon;
	readonly IScanHost _host;
	readonly IScanDriver _driver;
	IReadOnlyList<ScannerInfo> _scanners = Array.Empty<ScannerInfo>();
	ScannerAbilities? _abilities;
	/// <summary>
	/// True while code fills controls. The selection, check and slider handlers return early when
	/// it is set, so filling neither saves settings nor rebuilds previews.
	/// </summary>
	bool _filling;
	/// <summary>
	/// Non-null from Begin to End, which is what Scanning tests; OnStop cancels through it.
	/// </summary>
	CancellationTokenSource? _cancel;
	/// <summary>
	/// Subscription returned by ListenForButton, disposed when the window closes.
	/// </summary>
	IDisposable? _button;
	/// <summary>
	/// The adjusted flatbed preview bitmap, drawn under the frames; cleared when abilities reload
	/// because it belongs to the previous scanner.
	/// </summary>
	Bitmap? _bedPreview;
	(Bitmap Blank, Rect Area)? _feedPreview;
	/// <summary>
	/// Set by Waiting while scanners or abilities are being read.
	/// </summary>
	bool _waiting;
	/// <summary>
	/// Set on close and checked after each await of the driver, so a late answer does not fill a
	/// closed window.
	/// </summary>
	bool _closed;
	/// <summary>
	/// Completed once, after the first scanner search in OnLoaded.
	/// </summary>
	readonly TaskCompletionSource _ready = new();
	/// <summary>
	/// For each kind box, the kinds its items stand for, in item order. KindIn maps the box's
	/// selected index into this list.
	/// </summary>
	readonly Dictionary<ComboBox, IReadOnlyList<ScanKind>> _kinds = new();

	internal readonly ScrollViewer SettingsColumn;
	internal readonly ComboBox ScannerBox;
	internal readonly Button RefreshButton;
	internal readonly TextBlock ScannerState;
	internal readonly ComboBox ResolutionBox;
	internal readonly Border FeedCard;
	internal readonly StackPanel AutoSizeRow;
	internal readonly CheckBox AutoSizeCheck;
	internal readonly ComboBox FeedSizeBox;
	internal readonly TextBox FeedWidthBox;
	internal readonly TextBox FeedHeightBox;
	internal readonly TextBlock FeedUnit;
	internal readonly HintMark FeedSizeHint;
	internal readonly StackPanel DuplexRow;
	internal readonly CheckBox DuplexCheck;
	internal readonly Grid FeedButtons;
	internal readonly Button FeedColour;
	internal readonly Button FeedGrey;
	internal readonly Button FeedBlackWhite;
	internal readonly ComboBox FeedColourKind;
	internal readonly ComboBox FeedGreyKind;
	internal readonly ComboBox FeedBlackWhiteKind;
	internal readonly StackPanel FeedAutoRow;
	internal readonly Button FeedAuto;
	internal readonly Border BedCard;
	internal readonly ComboBox SizeBox;
	internal readonly TextBox BedWidthBox;
	internal readonly TextBox BedHeightBox;
	internal readonly TextBlock BedUnit;
	internal readonly Button PreviewButton;
	internal readonly Button RemoveAllButton;
	internal readonly Grid BedButtons;
	internal readonly Button BedColour;
	internal readonly Button BedGrey;
	internal readonly Button BedBlackWhite;
	internal readonly ComboBox BedColourKind;
	internal readonly ComboBox BedGreyKind;
	internal readonly ComboBox BedBlackWhiteKind;
	internal readonly StackPanel BedAutoRow;
	internal readonly Button BedAuto;
	internal readonly ComboBox ProfileBox;
	internal readonly Button SaveProfileButton;
	internal readonly Button DeleteProfileButton;
	internal readonly TextBlock BrightnessValue;
	internal readonly Slider BrightnessSlider;
	internal readonly TextBlock ContrastValue;
	internal readonly Slider ContrastSlider;
	internal readonly LevelsControl LevelsBox;
	internal readonly Grid ThresholdRow;
	internal readonly TextBlock ThresholdValue;
	internal readonly Slider ThresholdSlider;
	internal readonly ToggleButton InvertButton;
	internal readonly ToggleButton DescreenButton;
	internal readonly RadioButton ShowBed;
	internal readonly RadioButton ShowFeed;
	internal readonly ScanFrames Frames;
	internal readonly TextBlock LastText;
	internal readonly Image LastImage;
	internal readonly TextBlock StatusText;
	internal readonly ProgressBar Bar;
	internal readonly Button StopButton;

	/// <summary>
	/// Given a callback, starts listening for the scanner's button and returns a handle that stops
	/// it. OnLoaded passes a callback that scans the flatbed.
	/// </summary>
	public Func<Action, IDisposable?>? ListenForButton { get; init; }

	/// <summary>
	/// Pictures written through this window, counted on the UI thread once per file.
	/// </summary>
	public int Written { get; private set; }

	ScanWindowSettings Settings => _host.Settings;

	bool Scanning => _cancel is not null;

	ScannerInfo? Scanner => ScannerBox.SelectedItem as ScannerInfo;

	/// <summary>Finished when the first look for scanners has.</summary>
	internal Task Ready => _ready.Task;

	/// <summary>
	/// The three dialogs are init-settable so they can be swapped; the defaults show the shared
	/// name and message dialogs.
	/// </summary>
	public Func<Window, string, Task<string?>> AskProfileName { get; init; } =
		(owner, name) => NameDialog.AskAsync(owner, "Scan", "Save the adjustments as a profile", name, "Save");

	public Func<Window, string, Task<bool>> AskReplaceProfile { get; init; } =
		async (owner, name) => await MessageDialog.AskAsync(owner, "Scan", "Replace the profile \"" + name + "\"?", "",
			"Replace", null, "Cancel", false, null, null) == Answer.Confirm;

	public Func<Window, string, Task<bool>> AskDeleteProfile { get; init; } =
		async (owner, name) => await MessageDialog.AskAsync(owner, "Scan", "Delete the profile \"" + name + "\"?", "",
			"Delete", null, "Cancel", true, null, null) == Answer.Confirm;

	/// <summary>
	/// Order matters here. The status line is set first, then the button listener, and Ready
	/// completes only after the scanners are found and the abilities loaded.
	/// </summary>
	async void OnLoaded(object? sender, EventArgs e)
	{
		ShowNext();
		// The button callback may arrive on another thread, so it posts to the UI thread. It scans
		// only while this window is active and the flatbed has a mode with a kind.
		_button = ListenForButton?.Invoke(() => Dispatcher.UIThread.Post(() =>
		{
			if (IsActive && BedMode() is { } mode)
				_ = BedAsync(mode);
		}));
		await FindScannersAsync();
		_ready.TrySetResult();
	}

	// The window stays open while a scan runs.
	void OnClosing(object? sender, WindowClosingEventArgs e)
	{ if (Scanning) e.Cancel = true; }

	/// <summary>
	/// SaveNow flushes a save still pending on the debounce timer before the window goes.
	/// </summary>
	void OnClosed(object? sender, EventArgs e)
	{
		_closed = true;
		SaveNow();
		_button?.Dispose();
		_button = null;
	}

	/// <summary>
	/// Space with no modifiers scans the flatbed in the remembered mode. It is left alone in a text
	/// box or an open drop-down, so typing and choosing still work there.
	/// </summary>
	void OnPreviewKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key != Key.Space || e.KeyModifiers != KeyModifiers.None) return;
		if (FocusManager?.GetFocusedElement() is TextBox or ComboBox { IsDropDownOpen: true } or ComboBoxItem) return;
		e.Handled = true;
		if (BedMode() is { } mode) _ = BedAsync(mode);
	}

	/// <summary>
	/// Only frame 1 drives the size boxes, so they follow it live while it is dragged.
	/// </summary>
	void OnFrameMoving(object? sender, (int Index, ScanArea Area) moving)
	{
		if (moving.Index == 0) ShowSizes(moving.Area);
	}

	/// <summary>
	/// Uses the cached list unless again is set, otherwise asks the driver and treats a failure as
	/// no scanners. It then selects the saved scanner by id, or the only one if there is exactly
	/// one, or none. _filling stops that selection from firing OnScannerChosen, so this method
	/// loads the abilities itself.
	/// </summary>
	async Task FindScannersAsync(bool again = false)
	{
		ShowScannerState("");
		if (!again && Found.TryGetValue(_driver, out IReadOnlyList<ScannerInfo>? found))
			_scanners = found;
		else
		{
			Waiting("Looking for scanners…");
			ScannerBox.PlaceholderText = "Looking for scanners…";
			try { _scanners = await _driver.FindAsync(); }
			catch (Exception ex) { Log.Warning(ex, "Scanners could not be listed"); _scanners = Array.Empty<ScannerInfo>(); }
			// The window may have closed during the search; nothing more is touched then.
			if (_closed) return;
			// An empty result is not cached, so the next window searches again rather than reusing
			// "none".
			if (_scanners.Count > 0) Found.AddOrUpdate(_driver, _scanners); else Found.Remove(_driver);
			ScannerBox.PlaceholderText = null;
			Waiting(null);
		}
		_filling = true;
		ScannerBox.ItemsSource = _scanners;
		ScannerBox.SelectedItem = _scanners.FirstOrDefault(s => s.Id == Settings.ScannerId) ??
		                          (_scanners.Count == 1 ? _scanners[0] : null);
		_filling = false;
		ShowScannerState(State());
		await LoadAbilitiesAsync();
	}

	/// <summary>
	/// Picks the warning under the scanner box. There are three cases: no scanners at all, a saved
	/// scanner that is absent (named if its name was saved), and nothing chosen yet. An empty
	/// string hides the warning.
	/// </summary>
	string State()
	{
		if (_scanners.Count == 0)
			return "No scanner found. Is one installed, on and plugged in? "
			       + "↻ looks again.";
		if (Scanner is null && Settings.ScannerId.Length > 0)
			return (Settings.ScannerName.Length > 0 ? Settings.ScannerName : "The scanner chosen before") +
			       " is not there: turn it on and press ↻, or choose another.";
		return Scanner is null ? "Choose a scanner." : "";
	}

	/// <summary>
	/// A non-null text starts a wait with an indeterminate bar and locks scanner choice. Null ends
	/// the wait and brings back the "Next:" line.
	/// </summary>
	void Waiting(string? what)
	{
		_waiting = what is not null;
		Bar.IsIndeterminate = _waiting;
		ScannerBox.IsEnabled = !_waiting;
		RefreshButton.IsEnabled = !_waiting;
		UpdateButtons();
		if (what is null) { ShowNext(); return; }
		StatusText.Text = what;
	}

	void ShowScannerState(string text) { ScannerState.Text = text; ScannerState.IsVisible = text.Length > 0; }

	async void OnRefreshScanners(object? sender, RoutedEventArgs e) => await FindScannersAsync(again: true);

	/// <summary>
	/// Remembers the chosen scanner by id and name, so State can name it later if it goes missing,
	/// then reloads the abilities.
	/// </summary>
	async void OnScannerChosen(object? sender, SelectionChangedEventArgs e)
	{
		if (_filling || Scanner is not { } scanner) return;
		Settings.ScannerId = scanner.Id;
		Settings.ScannerName = scanner.Name;
		_host.SaveSettings();
		ShowScannerState("");
		await LoadAbilitiesAsync();
	}

	/// <summary>
	/// Drops the previews, raw preview and histogram of the previous scanner before reading the new
	/// one's abilities. On failure _abilities stays null, and Fill then hides the feeder and
	/// flatbed cards.
	/// </summary>
	async Task LoadAbilitiesAsync()
	{
		_abilities = null;
		_bedPreview = null;
		_bedRaw = null;
		_feedPreview = null;
		LevelsBox.Histogram = null;
		UpdateButtons();
		if (Scanner is { } scanner)
		{
			Waiting($"Opening {scanner.Name}…");
			try { _abilities = await _driver.AbilitiesAsync(scanner.Id); }
			catch (Exception ex) { Log.Warning(ex, "What {Scanner} can do could not be read", scanner.Name); }
			if (_closed) return;
			Waiting(null);
			if (_abilities is null)
				ShowScannerState($"{scanner.Name} has no flatbed and no document feeder ScanApp can use.");
			else
				Log.Information("{Scanner}: flatbed {Flatbed}, feeder {Feeder}, duplex {Duplex}",
					scanner.Name, _abilities.Flatbed, _abilities.Feeder, _abilities.Duplex);
		}
		Fill();
		UpdateButtons();
	}

	/// <summary>Shows what the chosen scanner can give and what the program is set to.</summary>
	void Fill()
	{
		ScannerAbilities? abilities = _abilities;
		SourceAbilities? bed = abilities?.Flatbed;
		SourceAbilities? feeder = abilities?.Feeder;
		_filling = true;
		IReadOnlyList<int> dpis = abilities?.Resolutions ?? Array.Empty<int>();
		// Labels each resolution, marking the one equal to the optical resolution.
		ResolutionBox.ItemsSource = dpis.Select(d => d == abilities!.OpticalDpi ? $"{d} dpi (optical)" : $"{d} dpi").ToList();
		ResolutionBox.Tag = dpis;
		// Selects the saved resolution if offered, otherwise the nearest. Min on the tuples
		// compares distance and then index, so ties go to the lower entry. With a saved 300 and
		// [200, 400, 600], both 200 and 400 are 100 away, and 200 at index 0 wins.
		ResolutionBox.SelectedIndex = dpis.Count == 0 ? -1
			: dpis.Contains(Settings.Resolution) ? dpis.ToList().IndexOf(Settings.Resolution)
				: dpis.Select((d, i) => (Distance: Math.Abs(d - Settings.Resolution), Index: i)).Min().Index;
		ResolutionBox.IsEnabled = abilities is not null;
		FeedCard.IsVisible = feeder is not null;
		BedCard.IsVisible = bed is not null;
		DuplexRow.IsVisible = abilities?.Duplex == true;
		DuplexCheck.IsChecked = abilities?.Duplex == true && Settings.Duplex;
		AutoSizeRow.IsVisible = feeder?.AutoSize == true;
		AutoSizeCheck.IsChecked = feeder?.AutoSize == true && Page().Auto;
		// With a known positive feeder size, only paper that fits is offered; otherwise every
		// paper size is.
		IReadOnlyList<PaperSize> feedSizes = feeder is null ? Array.Empty<PaperSize>()
			: feeder is { WidthMm: > 0, HeightMm: > 0 }
				? PaperSizes.Fitting(feeder.WidthMm, feeder.HeightMm) : PaperSizes.All;
		// "Custom" is appended last, so index sizes.Count means a size matching no paper;
		// ShowFeedSizes and ShowSizes rely on that.
		FeedSizeBox.ItemsSource = feedSizes.Select(p => $"{p.Name} ({Shown(p.WidthMm)} × {Shown(p.HeightMm)} {Unit})").Append("Custom").ToList();
		FeedSizeBox.Tag = feedSizes;
		FeedSizeHint.Text = feeder is null ? "" : $"The largest page the feeder takes: "
			+ $"{Shown(feeder.WidthMm)} × {Shown(feeder.HeightMm)} {Unit}.";
		FillKinds(BedColourKind, BedGreyKind, BedBlackWhiteKind, BedBlackWhite, BedAutoRow, BedButtons,
			bed, Settings.BedKinds);
		FillKinds(FeedColourKind, FeedGreyKind, FeedBlackWhiteKind, FeedBlackWhite, FeedAutoRow, FeedButtons,
			feeder, Settings.FeedKinds);
		IReadOnlyList<PaperSize> sizes = bed is null ? Array.Empty<PaperSize>()
			: PaperSizes.Fitting(bed.WidthMm, bed.HeightMm);
		SizeBox.ItemsSource = sizes.Select(p => $"{p.Name} ({Shown(p.WidthMm)} × {Shown(p.HeightMm)} {Unit})")
			.Append("Custom").ToList();
		SizeBox.Tag = sizes;
		ShowBed.IsVisible = bed is not null;
		ShowFeed.IsVisible = feeder is not null;
		// The flatbed preview is preferred, and the feeder is shown only when there is no flatbed.
		ShowBed.IsChecked = bed is not null;
		ShowFeed.IsChecked = bed is null && feeder is not null;
		// Cleared before the Show calls, which set and clear _filling themselves.
		_filling = false;
		ShowThreshold();
		ShowPreview();
		ShowSizes();
		ShowFeedSizes();
	}

	/// <summary>
	/// The Tag holds the dpi list in item order, so the selected index maps straight to a
	/// resolution.
	/// </summary>
	void OnResolutionChosen(object? sender, SelectionChangedEventArgs e)
	{
		if (_filling) return;
		if (ResolutionBox.Tag is IReadOnlyList<int> dpis && ResolutionBox.SelectedIndex >= 0)
			Settings.Resolution = dpis[ResolutionBox.SelectedIndex];
		_host.SaveSettings();
	}

	/// <summary>
	/// Falls back to the saved resolution when the box has no list or no selection.
	/// </summary>
	int Dpi()
		=> ResolutionBox.Tag is IReadOnlyList<int> dpis && ResolutionBox.SelectedIndex >= 0
			? dpis[ResolutionBox.SelectedIndex] : Settings.Resolution;

	/// <summary>
	/// Ignored on scanners without duplex, so the hidden, unchecked box cannot wipe the saved
	/// choice.
	/// </summary>
	void OnDuplex(object? sender, RoutedEventArgs e)
	{
		if (_filling || _abilities?.Duplex != true) return;
		Settings.Duplex = DuplexCheck.IsChecked == true;
		_host.SaveSettings();
	}

	/// <summary>What a source gives that the kind asks for and the program keeps, each once.</summary>
	IReadOnlyList<ScanKind> Kinds(SourceAbilities? source, ScanMode mode)
		=> source is null
			? Array.Empty<ScanKind>()
			: [.. ScanKinds.Of(mode).Where(k => ScanKinds.Gives(source, k) && _host.Holds(k))];

	/// <summary>The kind in a kind box, or nothing if there is no choice in it yet.</summary>
	ScanKind? KindIn(ComboBox box)
		=> _kinds.TryGetValue(box, out IReadOnlyList<ScanKind>? kinds) && box.SelectedIndex >= 0 && box.SelectedIndex < kinds.Count
			? kinds[box.SelectedIndex] : null;

	/// <summary>The kind a flatbed button scans in, or nothing if it has none.</summary>
	ScanKind? BedKind(ScanMode mode) => mode switch
	{
		ScanMode.Colour => KindIn(BedColourKind),
		ScanMode.Grey => KindIn(BedGreyKind),
		ScanMode.BlackWhite => BedBlackWhite.IsVisible ? KindIn(BedBlackWhiteKind) : null,
		_ => _abilities?.Flatbed?.Auto == true ? ScanKind.Auto : null,
	};

	/// <summary>
	/// The feeder's counterpart of BedKind, with the same rules.
	/// </summary>
	ScanKind? FeedKind(ScanMode mode) => mode switch
	{
		ScanMode.Colour => KindIn(FeedColourKind),
		ScanMode.Grey => KindIn(FeedGreyKind),
		ScanMode.BlackWhite => FeedBlackWhite.IsVisible ? KindIn(FeedBlackWhiteKind) : null,
		_ => _abilities?.Feeder?.Auto == true ? ScanKind.Auto : null,
	};

	/// <summary>The mode to scan in: the last one pressed if it still has a kind.</summary>
	ScanMode? BedMode()
	{
		// Without a flatbed there is no mode. The saved mode wins if it still has a kind;
		// otherwise the first mode with one, in the enum's declared order.
		if (_abilities?.Flatbed is null) return null;
		if (BedKind(Settings.BedMode) is not null) return Settings.BedMode;
		foreach (ScanMode mode in Enum.GetValues<ScanMode>())
			if (BedKind(mode) is not null) return mode;
		return null;
	}

	/// <summary>
	/// Button and kind-box Tags hold a mode's name, as ModeButton and KindBox set them. A missing
	/// or unparsable Tag gives Colour.
	/// </summary>
	static ScanMode ModeOf(object? sender) => (sender as Control)?.Tag is string text && Enum.TryParse(text, out ScanMode mode) ? mode : ScanMode.Colour;

	/// <summary>
	/// The preview is drawn in the flatbed kind, so a new kind redraws it, and may switch the
	/// threshold on or off.
	/// </summary>
	void OnBedKind(object? sender, SelectionChangedEventArgs e)
	{
		if (!_filling && sender is ComboBox box && KindIn(box) is { } kind)
		{
			Settings.BedKinds[ModeOf(box)] = kind;
			_host.SaveSettings();
			ShowThreshold();
			ShowAdjustedPreview();
		}
	}

	/// <summary>
	/// Feeder kinds affect only the threshold row; the flatbed preview does not depend on them.
	/// </summary>
	void OnFeedKind(object? sender, SelectionChangedEventArgs e)
	{
		if (!_filling && sender is ComboBox box && KindIn(box) is { } kind)
		{
			Settings.FeedKinds[ModeOf(box)] = kind;
			_host.SaveSettings();
			ShowThreshold();
		}
	}

	/// <summary>The unit a size is typed and shown in.</summary>
	string Unit => _host.Inches ? "in" : "mm";

	/// <summary>
	/// Formats a millimetre length in the unit in use. For example, 210 mm shows as "8.27" in
	/// inches and "210" in millimetres, and 215.9 mm as "8.5" or "215.9".
	/// </summary>
	string Shown(double mm) => _host.Inches ? (mm / 25.4).ToString("0.##", CultureInfo.CurrentCulture) : mm.ToString("0.#", CultureInfo.CurrentCulture);

	/// <summary>What was typed, in millimetres.</summary>
	double? Typed(string? text)
	{
		// Tries the current culture, then the invariant one, so "8.5" is still read under a comma
		// culture. The !(value > 0) test also rejects zero, negatives and NaN.
		if ((!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) &&
		     !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) ||
		    !(value > 0)) return null;
		// Inches become millimetres: "8.5" gives 215.9.
		return value * (_host.Inches ? 25.4 : 1);
	}

	/// <summary>
	/// Frames saved for the chosen scanner. When there are none, a fresh empty list is returned and
	/// not stored.
	/// </summary>
	IReadOnlyList<ScanArea> KeptFrames()
		=> Scanner is { } s && Settings.Frames.TryGetValue(s.Id, out List<ScanArea>? kept)
			? kept : new List<ScanArea>();

	void OnFramesChanged(object? sender, IReadOnlyList<ScanArea> frames)
	{
		// Frames belong to the flatbed, so changes made while the feeder is shown are not saved.
		if (Scanner is null || ShowingFeed) return;
		Settings.Frames[Scanner.Id] = frames.ToList();
		_host.SaveSettings();
		ShowSizes();
		UpdateButtons();
	}

	/// <summary>
	/// Shows frame 1's size, or the whole glass when there is no frame. With no frame the index is
	/// -1, so the box shows Custom.
	/// </summary>
	void ShowSizes(ScanArea? moving = null)
	{
		if (_abilities?.Flatbed is not { } bed) return;
		ScanArea? first = moving ?? KeptFrames().FirstOrDefault();
		double width = first?.Width ?? bed.WidthMm, height = first?.Height ?? bed.HeightMm;
		_filling = true;
		BedWidthBox.Text = Shown(width);
		BedHeightBox.Text = Shown(height);
		if (SizeBox.Tag is not IReadOnlyList<PaperSize> sizes) sizes = Array.Empty<PaperSize>();
		int index = first is null ? -1 : sizes.ToList().FindIndex(p => p.Matches(width, height));
		SizeBox.SelectedIndex = index >= 0 ? index : sizes.Count;
		_filling = false;
	}

	void OnSizeChosen(object? sender, SelectionChangedEventArgs e)
	{
		// Choosing Custom, whose index equals sizes.Count, changes nothing.
		if (_filling || SizeBox.Tag is not IReadOnlyList<PaperSize> sizes || SizeBox.SelectedIndex < 0 || SizeBox.SelectedIndex >= sizes.Count) return;
		PaperSize paper = sizes[SizeBox.SelectedIndex];
		SetFrameOne(paper.WidthMm, paper.HeightMm);
	}

	void OnBedSizeKey(object? sender, KeyEventArgs e) { if (e.Key == Key.Enter) OnBedSizeTyped(sender, e); }

	/// <summary>Resizes frame 1 to a width or height typed, keeping the other.</summary>
	void OnBedSizeTyped(object? sender, RoutedEventArgs e)
	{
		// Unreadable or non-positive text just restores the shown size.
		if (_filling || _abilities?.Flatbed is not { } bed || sender is not TextBox box) return;
		if (Typed(box.Text) is not { } typed) { ShowSizes(); return; }
		ScanArea? existing = KeptFrames().FirstOrDefault();
		double width = existing?.Width ?? bed.WidthMm, height = existing?.Height ?? bed.HeightMm;
		if (box == BedWidthBox) width = typed; else height = typed;
		// Compared as shown text, so retyping the displayed value, rounding and all, neither
		// creates a frame nor moves one.
		if (existing is null && Shown(width) == Shown(bed.WidthMm) && Shown(height) == Shown(bed.HeightMm)) return;
		if (existing is { } && Shown(width) == Shown(existing.Width) && Shown(height) == Shown(existing.Height)) return;
		SetFrameOne(width, height);
	}

	/// <summary>Sets frame 1 to a size, showing the flatbed first.</summary>
	void SetFrameOne(double width, double height)
	{
		// The frames are edited on the flatbed view, so it is brought forward first.
		if (ShowingFeed) ShowBed.IsChecked = true;
		ScanArea? frame = Frames.Frames.Count > 0 ? Frames.Frames[0] : null;
		// An existing frame keeps its position and only changes size; a new one starts at the
		// glass's corner.
		Frames.SetFrame(0, frame is null ? new ScanArea(0, 0, width, height) : frame with
		{
			Width = width, Height = height
		});
	}

	void OnRemoveAll(object? sender, RoutedEventArgs e)
	{
		if (ShowingFeed) ShowBed.IsChecked = true;
		Frames.RemoveAll();
	}

	bool ShowingFeed => ShowFeed.IsChecked == true;

	void OnPreviewSource(object? sender, RoutedEventArgs e)
	{
		if (_filling || sender is not RadioButton { IsChecked: true } button) return;
		(button == ShowBed ? ShowFeed : ShowBed).IsChecked = false;   // Avalonia unchecks it only after this event
		ShowPreview();
	}

	/// <summary>The preview under the pickers: the flatbed, or where a feeder page falls on it.</summary>
	void ShowPreview()
	{
		if (Scanner is null || _abilities is null)
		{
			Frames.Editable = false;
			Frames.Show(default, null, Array.Empty<ScanArea>());
			return;
		}
		if (ShowingFeed && _abilities.Feeder is { } feeder)
		{
			(Bitmap? blank, Rect area) = _feedPreview ?? (null, new Rect(0, 0, Page().Width, Page().Height));
			Frames.Editable = false;
			Frames.Show(new Size(Math.Min(area.Width, feeder.WidthMm > 0 ? feeder.WidthMm : area.Width), area.Height),
				blank, Array.Empty<ScanArea>());
		}
		else if (_abilities.Flatbed is { } bed)
		{
			Frames.Editable = true;
			Frames.Show(new Size(bed.WidthMm, bed.HeightMm), _bedPreview, KeptFrames());
		}
		UpdateButtons();
	}

	/// <summary>The feeder page kept for the chosen scanner: an A4 sheet, or as much of one as the feeder takes, at first.</summary>
	FeederPage Page()
	{
		string id = Scanner?.Id ?? "";
		if (!Settings.Feeder.TryGetValue(id, out FeederPage? page))
		{
			SourceAbilities? feeder = _abilities?.Feeder;
			Settings.Feeder[id] = page = new FeederPage
			{
				Width = feeder is { WidthMm: > 0 } ? Math.Min(210, feeder.WidthMm) : 210,
				Height = feeder is { HeightMm: > 0 } ? Math.Min(297, feeder.HeightMm) : 297,
			};
		}
		return page;
	}

	/// <summary>
	/// The page size can only be set by hand while the scanner is not sizing pages itself.
	/// </summary>
	void ShowFeedSizes()
	{
		if (_abilities?.Feeder is null) return;
		FeederPage page = Page();
		_filling = true;
		FeedWidthBox.Text = Shown(page.Width);
		FeedHeightBox.Text = Shown(page.Height);
		FeedWidthBox.IsEnabled = FeedHeightBox.IsEnabled = FeedSizeBox.IsEnabled = AutoSizeCheck.IsChecked != true;
		if (FeedSizeBox.Tag is not IReadOnlyList<PaperSize> sizes) sizes = Array.Empty<PaperSize>();
		int index = sizes.ToList().FindIndex(p => p.Matches(page.Width, page.Height));
		FeedSizeBox.SelectedIndex = index >= 0 ? index : sizes.Count;
		_filling = false;
	}

	/// <summary>
	/// Changes the stored page in place, then saves and redisplays it.
	/// </summary>
	void OnFeedSizeChosen(object? sender, SelectionChangedEventArgs e)
	{
		if (_filling || Scanner is null || FeedSizeBox.Tag is not IReadOnlyList<PaperSize> sizes ||
		    FeedSizeBox.SelectedIndex < 0 || FeedSizeBox.SelectedIndex >= sizes.Count) return;
		PaperSize paper = sizes[FeedSizeBox.SelectedIndex];
		FeederPage page = Page();
		page.Width = paper.WidthMm;
		page.Height = paper.HeightMm;
		_host.SaveSettings();
		ShowFeedSizes();
	}

	void OnAutoSize(object? sender, RoutedEventArgs e)
	{
		if (_filling || Scanner is null) return;
		Page().Auto = AutoSizeCheck.IsChecked == true;
		_host.SaveSettings();
		ShowFeedSizes();
	}

	void OnFeedSizeKey(object? sender, KeyEventArgs e) { if (e.Key == Key.Enter) OnFeedSizeTyped(sender, e); }

	/// <summary>
	/// A typed side is clamped between 1 mm and the feeder's limit. If the limit is unknown, the
	/// upper bound is the typed value itself, so only the lower bound applies. With a 216 mm
	/// feeder, 300 becomes 216.
	/// </summary>
	void OnFeedSizeTyped(object? sender, RoutedEventArgs e)
	{
		if (_filling || _abilities?.Feeder is not { } feeder || sender is not TextBox box) return;
		FeederPage page = Page();
		if (Typed(box.Text) is { } typed)
		{
			if (box == FeedWidthBox)
				page.Width = Math.Clamp(typed, 1, feeder.WidthMm > 0 ? feeder.WidthMm : Math.Max(typed, 1));
			else
				page.Height = Math.Clamp(typed, 1, feeder.HeightMm > 0 ? feeder.HeightMm : Math.Max(typed, 1));
			_host.SaveSettings();
		}
		ShowFeedSizes();
	}

	/// <summary>
	/// The tasks are discarded: each scan method catches its own errors and reports them in the
	/// window.
	/// </summary>
	void OnFeed(object? sender, RoutedEventArgs e) => _ = FeedAsync(ModeOf(sender));

	void OnBed(object? sender, RoutedEventArgs e) => _ = BedAsync(ModeOf(sender));

	void OnPreview(object? sender, RoutedEventArgs e) => _ = PreviewAsync();

	void OnStop(object? sender, RoutedEventArgs e) => _cancel?.Cancel();

	/// <summary>
	/// PNG unless the source lists formats and PNG is not among them; then TIFF. An empty format
	/// list gives PNG.
	/// </summary>
	static ScanFormat Handed(SourceAbilities source)
		=> !source.Formats.Contains(ScanFormat.Png) && source.Formats.Count > 0
			? ScanFormat.Tiff : ScanFormat.Png;

	/// <summary>What the pictures say where there is nothing to show yet, and after.</summary>
	void ShowNext() { Bar.Value = 0; StatusText.Text = "Next: " + _host.NextName; }

	internal async Task BedAsync(ScanMode mode)
	{
		// Returns without a word while scanning, with no scanner or flatbed, or when the mode has
		// no kind.
		if (Scanning || Scanner is not { } scanner || _abilities?.Flatbed is not { } flatbed ||
		    BedKind(mode) is not { } kind) return;
		Settings.BedMode = mode;
		_host.SaveSettings();
		// Refreshes the preview in the mode now remembered. The adjustments are then taken once,
		// so moving a slider during the scan does not change it.
		ShowAdjustedPreview();
		ScanAdjustments adjustments = _adjustments;
		if (ShowingFeed) ShowBed.IsChecked = true;
		List<ScanArea> frames = KeptFrames().ToList();
		// One pass over the kept frames: each is cut out of it afterwards.
		int dpi = Dpi();
		// FrameCut.Pass gives one area covering the frames at this dpi. With no frames the whole
		// glass is scanned.
		ScanArea? pass = frames.Count == 0 ? null : FrameCut.Pass(frames, dpi);
		ScanSettings settings = new(dpi,
			ScanKinds.Asked(kind), Handed(flatbed));
		int files = frames.Count;
		string said = files switch { 0 => "the glass", 1 => "frame 1", _ => $"frames 1–{files}" };

		Begin("Scanning " + said + "…");
		IProgress<ScanProgress> progress = new Progress<ScanProgress>(p =>
		{
			Bar.Value = p.Percent;
			StatusText.Text = $"Scanning {said}… {p.Percent}%";
		});
		ScannedPicture scanned;
		// _cancel was set by Begin just above.
		try { scanned = await _driver.ScanBedAsync(scanner.Id, settings, pass, progress, _cancel!.Token); }
		catch (OperationCanceledException)
		{
			Log.Information("Scanning {What} on {Scanner} was stopped", said, scanner.Name);
			End("The scan was stopped: nothing was written");
			return;
		}
		catch (Exception ex) { await FailedAsync(scanner, ex, "The scan did not work"); return; }

		List<string> written = new();
		try
		{
			// Decoding, cutting and writing are done on the thread pool.
			List<ScanArea?> parts = frames.Count != 0 ? [.. frames] : [null];
			await Task.Run(() =>
			{
				// A deep scan is decoded at its own depth.
				DeepRaster? deep = ScanKinds.Deep(kind) ? FrameCut.DecodeDeep(scanned, dpi) : null;
				Raster? raster = deep is null ? FrameCut.Decode(scanned, dpi) : null;
				// Drops this method's reference to the undecoded scan once it is decoded.
				scanned = null!;
				for (int index = 0; index < parts.Count; index++)
				{
					int? number = frames.Count != 0 ? index + 1 : null;
					// Invoke waits on the UI thread, so the status text shows before each frame is
					// written.
					Dispatcher.UIThread.Invoke(() => StatusText.Text = number is { } n ? $"Writing frame {n}…" : "Writing the picture…");
					(string path, Raster small, _, _) = deep is null
						? Write(parts[index] is { } part ? FrameCut.Cut(raster!, pass!, part, dpi) : raster!, kind, adjustments)
						: WriteDeep(parts[index] is { } cut ? FrameCut.Cut(deep, pass!, cut, dpi) : deep, adjustments);
					written.Add(path);
					// The count and the last picture change on the UI thread, in frame order.
					Dispatcher.UIThread.Invoke(() =>
					{
						Written++;
						ShowLast(path, small, number);
					});
				}
			});
			Log.Information("Scanned {What} on {Scanner} as {Kind} at {Dpi} dpi into {Count} pictures", said,
				scanner.Name, kind, dpi, written.Count);
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Writing the scan of {What} failed", said);
			End("The scan was not written whole: " + ex.Message);
			await MessageDialog.ShowAsync(this, "Scan", "The scan was not written whole", ex.Message);
			return;
		}
		// For example, three files show as "Scanned 3 pictures: first to last" with the two file
		// names.
		End(written.Count == 1 ? "Scanned " + Path.GetFileName(written[0])
			: $"Scanned {written.Count} pictures: {Path.GetFileName(written[0])} to {Path.GetFileName(written.Last())}");
	}

	/// <summary>
	/// Returns silently on the same guards as BedAsync. Duplex applies only if the scanner has it
	/// and it is checked, and no area is sent when the scanner sizes pages itself. The per-page
	/// callback decodes and writes, then hands UI work to the dispatcher.
	/// </summary>
	internal async Task FeedAsync(ScanMode mode)
	{
		if (Scanning || Scanner is not { } scanner || _abilities?.Feeder is not { } feeder ||
		    FeedKind(mode) is not { } kind) return;
		bool duplex = _abilities.Duplex && DuplexCheck.IsChecked == true;
		FeederPage page = Page();
		ScanArea? frame = feeder.AutoSize && page.Auto
			? null : new ScanArea(0, 0, page.Width, page.Height);
		int dpi = Dpi();
		ScanAdjustments adjustments = _adjustments;
		int written = 0;

		Begin("Feeding…");
		IProgress<ScanProgress> progress = new Progress<ScanProgress>(p =>
		{
			Bar.Value = p.Percent;
			StatusText.Text = $"Scanning page {p.Page}… {p.Percent}%";
		});
		try
		{
			FeedResult result = await _driver.FeedAsync(scanner.Id,
				new ScanSettings(dpi, ScanKinds.Asked(kind), Handed(feeder)), duplex, frame,
				scanned =>
				{
					(string path, Raster small, int width, int height) = ScanKinds.Deep(kind)
						? WriteDeep(FrameCut.DecodeDeep(scanned, dpi), adjustments)
						: Write(FrameCut.Decode(scanned, dpi), kind, adjustments);
					// The page's size, in millimetres.
					Rect area = new(0, 0, width * 25.4 / dpi, height * 25.4 / dpi);
					Dispatcher.UIThread.Invoke(() =>
					{
						// The first page of each run becomes the feeder preview and switches the
						// view to it.
						bool first = written++ == 0;
						Written++;
						Bitmap blank = ShowLast(path, small, null);
						if (first)
						{
							_feedPreview = (blank, area);
							ShowFeed.IsChecked = true;
							ShowPreview();
						}
					});
				}, progress, _cancel!.Token);
			string said = $"{result.Pages} page{(result.Pages == 1 ? "" : "s")} scanned from the feeder";
			Log.Information("Fed {Pages} pages from {Scanner} as {Kind}; {Fault}", result.Pages,
				scanner.Name, kind, result.Fault ?? "no fault");
			End(result.Fault is null ? said : result.Fault + " " + said);
			// A fault is shown in a dialog as well. When pages came through, it says they were
			// kept and that the page in progress was lost.
			if (result.Fault is { } fault)
				await MessageDialog.ShowAsync(this, "Scan", fault,
					result.Pages == 0 ? "" : said + ", and kept. The page being read when it stopped was not.");
		}
		catch (OperationCanceledException)
		{
			// Pages already written stay, and the count says how many.
			End($"Stopped: {written} page{(written == 1 ? "" : "s")} scanned from the feeder");
		}
		catch (Exception ex)
		{
			await FailedAsync(scanner, ex,
				written == 0 ? "The scan did not work" : $"The scan stopped after {written} page{(written == 1 ? "" : "s")}");
		}
	}

	/// <summary>Scans the whole flatbed at a low resolution to set the frames by; never written.</summary>
	internal async Task PreviewAsync()
	{
		if (Scanning || Scanner is not { } scanner || _abilities?.Flatbed is not { } bed) return;
		// Takes the lowest resolution of at least 75, else the highest there is, else 75. [50,
		// 100, 300] gives 100, [50, 60] gives 60, and an empty list gives 75.
		int dpi = bed.Resolutions.Where(d => d >= 75).DefaultIfEmpty(bed.Resolutions.DefaultIfEmpty(75).Max()).Min();
		ScanColour colour = bed.Colour ? ScanColour.Colour : ScanColour.Grey;
		if (ShowingFeed) ShowBed.IsChecked = true;

		Begin("Previewing the glass…");
		IProgress<ScanProgress> progress = new Progress<ScanProgress>(p =>
		{
			Bar.Value = p.Percent;
			StatusText.Text = $"Previewing the glass… {p.Percent}%";
		});
		try
		{
			ScannedPicture picture = await _driver.ScanBedAsync(scanner.Id,
				new ScanSettings(dpi, colour, Handed(bed)), null, progress, _cancel!.Token);
			// Decoded and shrunk off the UI thread, to 1600 pixels on the longest side.
			Raster scanned = await Task.Run(() => PreviewRaster(FrameCut.Decode(picture, dpi), 1600));
			await TakePreviewAsync(scanned);
			End("Preview made");
		}
		catch (OperationCanceledException) { End("Stopped"); }
		catch (Exception ex)
		{
			// When the host names where the glass size is set, the message adds that path and the
			// size the preview asked for.
			string more = _host.GlassSetting is { } path
				? $"{Environment.NewLine}{Environment.NewLine}The glass's size probably needs setting in {path}: " +
				  $"the preview asked for {Shown(bed.WidthMm)} × {Shown(bed.HeightMm)} {Unit}."
				: "";
			await FailedAsync(scanner, ex, "The preview did not work", more);
		}
	}

	/// <summary>No need for the preview to be the picture: it is only ever seen on the glass.</summary>
	static Raster PreviewRaster(Raster scanned, int longest)
	{
		int width = scanned.Width;
		scanned.ShrinkToFit(longest);
		scanned.DpiX *= scanned.Width / (double)width;
		scanned.DpiY *= scanned.Width / (double)width;
		return scanned;
	}

	/// <summary>
	/// Creating the token source is what makes Scanning true, so UpdateButtons sees the scan.
	/// </summary>
	void Begin(string what)
	{
		_cancel = new CancellationTokenSource();
		Bar.Value = 0;
		StatusText.Text = what;
		UpdateButtons();
	}

	/// <summary>
	/// Disposes and clears the token source, ending Scanning, and leaves the outcome followed by
	/// the next name.
	/// </summary>
	void End(string said)
	{
		_cancel?.Dispose();
		_cancel = null;
		UpdateButtons();
		Bar.Value = 0;
		StatusText.Text = said + ". Next: " + _host.NextName;
	}

	/// <summary>
	/// Logs, ends the scan with the heading, then shows the error's message plus any extra text.
	/// </summary>
	async Task FailedAsync(ScannerInfo scanner, Exception ex, string heading, string more = "")
	{
		Log.Error(ex, "Scanning on {Scanner} failed", scanner.Name);
		End(heading);
		await MessageDialog.ShowAsync(this, "Scan", heading, ex.Message + more);
	}

	/// <summary>Writes a picture, and gives its path, a small copy to show and its size before shrinking.</summary>
	(string Path, Raster Small, int Width, int Height) Write(Raster scanned, ScanKind kind, ScanAdjustments adjustments)
	{
		// ScanKinds.Written gives the picture as kept; the host writes it and returns the path.
		// The size is read before the same raster is shrunk to 800 pixels for display.
		Raster picture = ScanKinds.Written(scanned, kind, adjustments);
		string path = _host.Write(picture);
		int width = picture.Width, height = picture.Height;
		picture.ShrinkToFit(800);
		return (path, picture, width, height);
	}

	(string Path, Raster Small, int Width, int Height) WriteDeep(DeepRaster scanned, ScanAdjustments adjustments)
	{
		// The adjustments change the deep raster in place before the host writes it; the small
		// copy is made afterwards.
		adjustments.Apply(scanned);
		return (_host.Write(scanned), scanned.Small(800), scanned.Width, scanned.Height);
	}

	/// <summary>
	/// Returns the bitmap so FeedAsync can reuse it as the feeder preview.
	/// </summary>
	Bitmap ShowLast(string path, Raster small, int? frame)
	{
		WriteableBitmap shown = PictureBitmap.From(small);
		LastText.Text = frame is { } number
			? $"Last scan: {Path.GetFileName(path)} · frame {number}"
			: "Last scan: " + Path.GetFileName(path);
		LastImage.Source = shown;
		return shown;
	}

	/// <summary>
	/// The controls are set under _filling so their handlers do not call Adjusted; the values and
	/// profile choice are then shown directly.
	/// </summary>
	void ShowAdjustments(ScanAdjustments adjustments)
	{
		_adjustments = adjustments;
		_filling = true;
		BrightnessSlider.Value = adjustments.Brightness;
		ContrastSlider.Value = adjustments.Contrast;
		ThresholdSlider.Value = adjustments.Threshold;
		LevelsBox.Set(adjustments.Black, adjustments.White, adjustments.Gamma);
		InvertButton.IsChecked = adjustments.Invert;
		DescreenButton.IsChecked = adjustments.Descreen;
		_filling = false;
		ShowValues();
		ShowProfiles();
	}

	/// <summary>The adjustments as the sliders and buttons are set.</summary>
	ScanAdjustments Collected() => new()
	{
		Brightness = (int)Math.Round(BrightnessSlider.Value),
		Contrast = (int)Math.Round(ContrastSlider.Value),
		Black = LevelsBox.Black,
		White = LevelsBox.White,
		Gamma = LevelsBox.Gamma,
		Threshold = (int)Math.Round(ThresholdSlider.Value),
		Invert = InvertButton.IsChecked == true,
		Descreen = DescreenButton.IsChecked == true,
	};

	void ShowValues()
	{
		BrightnessValue.Text = Signed(_adjustments.Brightness);
		ContrastValue.Text = Signed(_adjustments.Contrast);
		ThresholdValue.Text = _adjustments.Threshold.ToString(CultureInfo.CurrentCulture);
	}

	/// <summary>
	/// Negative values use the minus sign "−", not a hyphen: -5 shows as "−5".
	/// </summary>
	static string Signed(int value) => value > 0 ? $"+{value}" : value < 0 ? $"−{-value}" : "0";

	void OnSlid(object? sender, RangeBaseValueChangedEventArgs e) { if (!_filling) Adjusted(); }

	void OnToggled(object? sender, RoutedEventArgs e) { if (!_filling) Adjusted(); }

	void OnLevelsChanged(object? sender, EventArgs e) { if (!_filling) Adjusted(); }

	/// <summary>
	/// Does nothing when the controls equal the current adjustments. Saving is debounced. The
	/// histogram is rebuilt only when invert, brightness or contrast changed; levels, threshold and
	/// descreen reuse the one shown.
	/// </summary>
	void Adjusted()
	{
		ScanAdjustments before = _adjustments;
		_adjustments = Collected();
		if (_adjustments == before) return;
		Settings.Adjustments = _adjustments;
		SaveSoon();
		ShowValues();
		ShowProfiles();
		ShowAdjustedPreview(before.Invert != _adjustments.Invert || before.Brightness != _adjustments.Brightness ||
		                    before.Contrast != _adjustments.Contrast);
	}

	/// <summary>Saves the settings once the sliders have been still for a moment.</summary>
	void SaveSoon()
	{
		if (_saveSoon is null)
		{
			// Background priority lets input and drawing run before the save.
			_saveSoon = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(400) };
			_saveSoon.Tick += (_, _) =>
			{
				// Stopping in the tick makes each burst of changes save once.
				_saveSoon.Stop();
				_host.SaveSettings();
			};
		}
		// Restarting moves the save to 400 ms after the latest change.
		_saveSoon.Stop();
		_saveSoon.Start();
	}

	void SaveNow()
	{
		// An enabled timer means a save is still pending; otherwise there is nothing to flush.
		if (_saveSoon is not { IsEnabled: true }) return;
		_saveSoon.Stop();
		_host.SaveSettings();
	}

	/// <summary>The threshold is only of use where a B/W kind is cut at it.</summary>
	void ShowThreshold()
	{
		// A kind box counts only while its card and its B/W button are visible and it holds the
		// threshold kind.
		bool Cuts(Control card, Button button, ComboBox kind)
			=> card.IsVisible && button.IsVisible && KindIn(kind) == ScanKind.Threshold;

		bool cuts = Cuts(BedCard, BedBlackWhite, BedBlackWhiteKind) || Cuts(FeedCard, FeedBlackWhite, FeedBlackWhiteKind);
		ThresholdRow.IsEnabled = ThresholdSlider.IsEnabled = cuts;
		ThresholdRow.Opacity = ThresholdValue.Opacity = cuts ? 1 : 0.5;
	}

	/// <summary>
	/// Keeps the new raw preview and renders it with a fresh histogram.
	/// </summary>
	Task TakePreviewAsync(Raster raw)
	{
		_bedRaw = raw;
		return ShowAdjustedPreviewAsync(histogram: true);
	}

	/// <summary>What the preview picture is: the kind under the last mode pressed, where there is one.</summary>
	ScanKind PreviewKind()
		=> BedMode() is { } mode && BedKind(mode) is { } kind ? kind : default;

	/// <summary>
	/// async void so event handlers can call it; failures are caught inside the task.
	/// </summary>
	async void ShowAdjustedPreview(bool histogram = false) => await ShowAdjustedPreviewAsync(histogram);

	async Task ShowAdjustedPreviewAsync(bool histogram)
	{
		// With no raw preview there is nothing to adjust, and the histogram is cleared.
		if (_bedRaw is not { } raw) { LevelsBox.Histogram = null; return; }
		int asked = ++_previewAsked;
		ScanKind kind = PreviewKind();
		ScanAdjustments adjustments = _adjustments;
		try
		{
			// The adjustments are made off the thread the window is drawn on.
			(Raster shown, long[]? maximums) = await Task.Run(() => (
				ScanKinds.Previewed(raw, kind, adjustments),
				histogram ? adjustments.Histogram(raw) : null));
			// Only the latest preview shows.
			if (asked != _previewAsked || !ReferenceEquals(raw, _bedRaw)) return;
			WriteableBitmap blank = PictureBitmap.From(shown);
			_bedPreview = blank;
			if (maximums is not null) LevelsBox.Histogram = maximums;
			// While the feeder is shown the bitmap is only kept, and ShowPreview draws it on
			// switching back.
			if (!ShowingFeed) Frames.ShowPicture(blank);
		}
		catch (Exception ex) { Log.Warning(ex, "The preview could not be made with the adjustments"); }
	}

	void ShowProfiles()
	{
		// The selected profile is the one equal to the current adjustments, so moving any slider
		// clears the selection. Names are sorted in natural order.
		List<string> names = Settings.Profiles.Keys.OrderBy(n => n, NaturalComparer.Instance).ToList();
		string? current = names.FirstOrDefault(n => Settings.Profiles[n] == _adjustments);
		_filling = true;
		ProfileBox.ItemsSource = names;
		ProfileBox.SelectedItem = current;
		ProfileBox.IsEnabled = names.Count > 0;
		_filling = false;
		DeleteProfileButton.IsEnabled = current is not null;
	}

	void OnProfileChosen(object? sender, SelectionChangedEventArgs e)
	{
		// The profile is saved at once, not debounced. The histogram is rebuilt because the
		// profile may change invert, brightness or contrast.
		if (_filling || ProfileBox.SelectedItem is not string name || !Settings.Profiles.TryGetValue(name, out ScanAdjustments? chosen)) return;
		ScanAdjustments before = _adjustments;
		ShowAdjustments(chosen);
		Settings.Adjustments = chosen;
		_host.SaveSettings();
		ShowAdjustedPreview(histogram: true);
		Log.Information("Profile {Profile} chosen: {Adjustments} (was {Before})", name, chosen, before);
	}

	async void OnSaveProfile(object? sender, RoutedEventArgs e)
	{
		if (await AskProfileName(this, ProfileBox.SelectedItem as string ?? "") is not { } name) return;
		// Names clash regardless of case. The old entry is removed before the new one is added, so
		// the name as typed now is the one kept.
		if (Settings.Profiles.Keys.FirstOrDefault(n => string.Equals(n, name, StringComparison.CurrentCultureIgnoreCase)) is { } taken)
		{
			if (!await AskReplaceProfile(this, taken)) return;
			Settings.Profiles.Remove(taken);
		}
		Settings.Profiles[name] = _adjustments;
		_host.SaveSettings();
		ShowProfiles();
		Log.Information("Profile {Profile} saved: {Adjustments}", name, _adjustments);
	}

	async void OnDeleteProfile(object? sender, RoutedEventArgs e)
	{
		// Deletes only the selected profile, and only after confirmation.
		if (ProfileBox.SelectedItem is not string name || !await AskDeleteProfile(this, name)) return;
		Settings.Profiles.Remove(name);
		_host.SaveSettings();
		ShowProfiles();
		Log.Information("Profile {Profile} deleted", name);
	}

	/// <summary>Lays the window out and wires up its controls.</summary>
	void Build()
	{
		// Builds the cards top to bottom, hooks each control to its handler, and places the
		// settings column at 340 pixels. The preview and last-scan columns share the rest three to
		// two.
		ScannerBox.ItemTemplate = new FuncDataTemplate<ScannerInfo>((scanner, _) => new TextBlock { Text = scanner?.Name });
		ScannerBox.SelectionChanged += OnScannerChosen;
		ToolTip.SetTip(RefreshButton, "Look for scanners again");
		RefreshButton.Click += OnRefreshScanners;
		Themed.Use(ScannerState, TextBlock.ForegroundProperty, "WarningBrush");
		ResolutionBox.SelectionChanged += OnResolutionChosen;
		Border scannerCard = Card(new Thickness(0));
		scannerCard.Child = new StackPanel
		{
			Children =
			{
				Label("Scanner"),
				Columns("*,Auto", new Thickness(0, 0, 0, 4), ScannerBox, RefreshButton),
				ScannerState,
				Label("Resolution", new Thickness(0, 6, 0, 0)),
				ResolutionBox,
			}
		};

		AutoSizeCheck.IsCheckedChanged += OnAutoSize;
		AutoSizeRow.Children.Add(AutoSizeCheck);
		AutoSizeRow.Children.Add(Hint("The scanner finds each page's size.", new Thickness(4, 0, 0, 0)));
		foreach (TextBox box in new[] { FeedWidthBox, FeedHeightBox })
		{
			box.LostFocus += OnFeedSizeTyped;
			box.KeyDown += OnFeedSizeKey;
		}
		FeedSizeHint.VerticalAlignment = VerticalAlignment.Center;
		FeedSizeBox.SelectionChanged += OnFeedSizeChosen;
		DuplexCheck.IsCheckedChanged += OnDuplex;
		DuplexRow.Children.Add(DuplexCheck);
		DuplexRow.Children.Add(Hint("Both sides of each sheet: its front, then its back.", new Thickness(4, 0, 0, 0)));
		PlaceButtons(FeedButtons, [FeedColour, FeedGrey, FeedBlackWhite], [FeedColourKind, FeedGreyKind, FeedBlackWhiteKind],
			OnFeed, OnFeedKind);
		FeedAuto.Click += OnFeed;
		FeedAutoRow.Children.Add(FeedAuto);
		FeedAutoRow.Children.Add(Hint("The scanner picks colour, grey or B/W for each page.", new Thickness(6, 0, 0, 0)));
		FeedCard.Child = new StackPanel
		{
			Children =
			{
				CardHeading("Feeder"),
				AutoSizeRow,
				Row(new Thickness(0, 4, 0, 0), Label("Page size"), new HintMark { Text = "The size of the sheets fed." }),
				FeedSizeBox,
				Columns("Auto,*,Auto,*,Auto,Auto", new Thickness(0, 8, 0, 8), SizeLabel("Width"), FeedWidthBox,
					SizeLabel("Height", new Thickness(10, 0, 8, 0)), FeedHeightBox, FeedUnit, FeedSizeHint),
				DuplexRow,
				FeedButtons,
				FeedAutoRow,
			}
		};

		SizeBox.SelectionChanged += OnSizeChosen;
		foreach (TextBox box in new[] { BedWidthBox, BedHeightBox })
		{
			box.LostFocus += OnBedSizeTyped;
			box.KeyDown += OnBedSizeKey;
		}
		PreviewButton.Click += OnPreview;
		RemoveAllButton.Click += OnRemoveAll;
		PlaceButtons(BedButtons, [BedColour, BedGrey, BedBlackWhite], [BedColourKind, BedGreyKind, BedBlackWhiteKind],
			OnBed, OnBedKind);
		BedAuto.Click += OnBed;
		BedAutoRow.Children.Add(BedAuto);
		BedAutoRow.Children.Add(Hint("The scanner picks colour, grey or B/W.", new Thickness(6, 0, 0, 0)));
		BedCard.Child = new StackPanel
		{
			Children =
			{
				Row(CardHeading("Flatbed"),
					Hint("Each button scans every frame in one pass, in the kind under it.", new Thickness(4, 0, 0, 4))),
				Row(new Thickness(0, 4, 0, 0), Label("Size of frame 1"),
					new HintMark { Text = "Drawing frame 1 sets it. A size, or a width or height typed, resizes frame 1." }),
				SizeBox,
				Columns("Auto,*,Auto,*,Auto", new Thickness(0, 8, 0, 10), SizeLabel("Width"), BedWidthBox,
					SizeLabel("Height", new Thickness(10, 0, 8, 0)), BedHeightBox, BedUnit),
				Columns("*,8,*", new Thickness(0, 0, 0, 10), PreviewButton, new Control(), RemoveAllButton),
				BedButtons,
				BedAutoRow,
			}
		};

		ProfileBox.SelectionChanged += OnProfileChosen;
		SaveProfileButton.Click += OnSaveProfile;
		DeleteProfileButton.Click += OnDeleteProfile;
		foreach (Slider slider in new[] { BrightnessSlider, ContrastSlider, ThresholdSlider })
			slider.ValueChanged += OnSlid;
		InvertButton.Click += OnToggled;
		DescreenButton.Click += OnToggled;
		ThresholdRow.Children.Add(Row(Label("Threshold"), new HintMark { Text = "Where B/W is cut. B/W only." }));
		ThresholdRow.Children.Add(ThresholdValue);
		Border adjustmentsCard = Card(new Thickness(0, 12, 0, 0));
		adjustmentsCard.Child = new StackPanel
		{
			Children =
			{
				Row(CardHeading("Adjustments"),
					Hint("Made on every scan, and seen on the preview as they change.", new Thickness(4, 0, 0, 4))),
				Label("Profile", new Thickness(0, 4, 0, 0)),
				Columns("*,Auto,Auto", new Thickness(0, 0, 0, 10), ProfileBox, SaveProfileButton, DeleteProfileButton),
				new Grid { Children = { Label("Brightness"), BrightnessValue } },
				BrightnessSlider,
				new Grid { Children = { Label("Contrast"), ContrastValue } },
				ContrastSlider,
				Label("Levels"),
				LevelsBox,
				ThresholdRow,
				ThresholdSlider,
				Columns("*,8,*", new Thickness(0),
					Row(InvertButton, Hint("For negatives.", new Thickness(4, 0, 0, 0))),
					new Control(),
					Row(DescreenButton, Hint("Takes the moiré off printed pictures. Not lossless.", new Thickness(4, 0, 0, 0)))),
			}
		};
		SettingsColumn.Content = new StackPanel { Children = { scannerCard, FeedCard, BedCard, adjustmentsCard } };

		ShowBed.IsCheckedChanged += OnPreviewSource;
		ShowFeed.IsCheckedChanged += OnPreviewSource;
		Themed.Use(Frames, ScanFrames.BlankProperty, "BorderBrush");
		TextBlock previewHeading = CardHeading("Preview");
		previewHeading.VerticalAlignment = VerticalAlignment.Center;
		StackPanel sources = new() { Orientation = Orientation.Horizontal, Children = { ShowBed, ShowFeed } };
		Grid.SetColumn(sources, 1);
		Grid.SetRow(Frames, 1);
		Grid.SetColumnSpan(Frames, 2);
		Border previewCard = Card(new Thickness(12, 0, 0, 0));
		previewCard.Child = new Grid
		{
			RowDefinitions = new RowDefinitions("Auto,*"),
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			Children = { previewHeading, sources, Frames }
		};

		LastText.TextTrimming = TextTrimming.CharacterEllipsis;
		RenderOptions.SetBitmapInterpolationMode(LastImage, BitmapInterpolationMode.HighQuality);
		Grid.SetRow(LastImage, 1);
		Border lastCard = Card(new Thickness(12, 0, 0, 0));
		lastCard.Child = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Children = { LastText, LastImage } };

		Grid columns = Columns("340,3*,2*", new Thickness(0), SettingsColumn, previewCard, lastCard);
		Themed.Use(StatusText, TextBlock.ForegroundProperty, "MutedTextBrush");
		StopButton.Click += OnStop;
		Grid status = Columns("*,Auto", new Thickness(0, 16, 0, 0),
			new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { StatusText, Bar } },
			StopButton);
		TextBlock heading = new() { Text = "Scan", Margin = new Thickness(0, 0, 0, 12) };
		heading.Classes.Add("pageHeader");
		Grid.SetRow(columns, 1);
		Grid.SetRow(status, 2);
		Content = new Grid
		{
			Margin = new Thickness(20),
			RowDefinitions = new RowDefinitions("Auto,*,Auto"),
			Children = { heading, columns, status }
		};
	}

	/// <summary>
	/// Adds a style class and returns the control, so calls can be nested inside object
	/// initialisers.
	/// </summary>
	static T Look<T>(T control, string look) where T : Control
	{
		control.Classes.Add(look);
		return control;
	}

	/// <summary>
	/// Stretches the control, and centres the content of content controls.
	/// </summary>
	static T Stretched<T>(T control) where T : Control
	{
		control.HorizontalAlignment = HorizontalAlignment.Stretch;
		if (control is ContentControl content)
			content.HorizontalContentAlignment = HorizontalAlignment.Center;
		return control;
	}

	static Border Card(Thickness margin) => Look(new Border { Margin = margin }, "card");

	static TextBlock Label(string text, Thickness? margin = null)
	{
		TextBlock label = Look(new TextBlock { Text = text }, "fieldLabel");
		if (margin is { } given) label.Margin = given;
		return label;
	}

	static TextBlock CardHeading(string text)
		=> Look(new TextBlock
		{
			Text = text,
			FontSize = 14,
			FontWeight = FontWeight.SemiBold,
			Margin = new Thickness(0, 0, 0, 4),
		}, "fieldLabel");

	static TextBlock SizeLabel(string text, Thickness? margin = null)
		=> Look(new TextBlock
		{
			Text = text,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = margin ?? new Thickness(0, 0, 8, 0),
		}, "fieldLabel");

	/// <summary>
	/// A muted label reading "mm".
	/// </summary>
	static TextBlock UnitText()
		=> Themed.Use(new TextBlock
		{
			Text = "mm",
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(6, 0, 0, 0),
		}, TextBlock.ForegroundProperty, "MutedTextBrush");

	static TextBlock SliderValue(string text)
		=> Themed.Use(new TextBlock
		{
			Text = text,
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Bottom,
			Margin = new Thickness(0, 0, 0, 4),
		}, TextBlock.ForegroundProperty, "MutedTextBrush");

	/// <summary>
	/// Snaps to whole steps, so slider values arrive as integers.
	/// </summary>
	static Slider Slid(double minimum, double maximum, double value, double below)
		=> new()
		{
			Minimum = minimum,
			Maximum = maximum,
			Value = value,
			SmallChange = 1,
			LargeChange = 10,
			IsSnapToTickEnabled = true,
			TickFrequency = 1,
			Margin = new Thickness(0, 0, 0, below),
		};

	static HintMark Hint(string text, Thickness margin)
		=> new() { Text = text, Margin = margin, VerticalAlignment = VerticalAlignment.Center };

	/// <summary>
	/// The Tag carries the mode's name for ModeOf. An Auto button keeps a minimum width and sits on
	/// the left, while the others stretch.
	/// </summary>
	static Button ModeButton(string text, string mode, bool auto = false)
	{
		Button button = new()
		{
			Content = text,
			Tag = mode,
			MinWidth = auto ? 80 : 0,
			Margin = auto ? new Thickness(0) : new Thickness(0, 0, 6, 4),
			HorizontalAlignment = auto ? HorizontalAlignment.Left : HorizontalAlignment.Stretch,
		};
		return Look(Stretched(button), "secondary");
	}

	/// <summary>
	/// The Tag holds the mode's name, so OnBedKind and OnFeedKind know which mode's setting to
	/// store.
	/// </summary>
	static ComboBox KindBox(string mode)
		=> Stretched(new ComboBox { Margin = new Thickness(0, 0, 6, 0), Tag = mode });

	static Grid Buttons()
		=> new() { ColumnDefinitions = new ColumnDefinitions("*,*,*"), RowDefinitions = new RowDefinitions("Auto,Auto") };

	/// <summary>
	/// Places exactly three buttons in row 0 and their kind boxes under them in row 1, column by
	/// column, so both arrays need at least three entries.
	/// </summary>
	static void PlaceButtons(Grid grid, Button[] buttons, ComboBox[] kinds,
		EventHandler<RoutedEventArgs> pressed, EventHandler<SelectionChangedEventArgs> chosen)
	{
		for (int i = 0; i < 3; i++)
		{
			Grid.SetColumn(buttons[i], i);
			Grid.SetColumn(kinds[i], i);
			Grid.SetRow(kinds[i], 1);
			buttons[i].Click += pressed;
			kinds[i].SelectionChanged += chosen;
			grid.Children.Add(buttons[i]);
			grid.Children.Add(kinds[i]);
		}
	}

	/// <summary>
	/// Puts the i-th child in column i, in order.
	/// </summary>
	static Grid Columns(string columns, Thickness margin, params Control[] children)
	{
		Grid grid = new() { ColumnDefinitions = new ColumnDefinitions(columns), Margin = margin };
		for (int i = 0; i < children.Length; i++)
		{
			Grid.SetColumn(children[i], i);
			grid.Children.Add(children[i]);
		}
		return grid;
	}

	static StackPanel Row(params Control[] children) => Row(new Thickness(0), children);

	/// <summary>
	/// A horizontal row of the children, in the order given.
	/// </summary>
	static StackPanel Row(Thickness margin, params Control[] children)
	{
		StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = margin };
		row.Children.AddRange(children);
		return row;
	}
}
