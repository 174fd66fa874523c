using ArchiveTools.Shared.Scanning;
using ArchiveTools.Shared.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace ArchiveTools.Shared.Dialogs;

public partial class ScanWindow
{
	/// <summary>
	/// The controls are made before Build, because Build lays them out and attaches their handlers.
	/// </summary>
	public ScanWindow(IScanHost host, IScanDriver driver)
	{
		_host = host;
		_driver = driver;
		Title = "Scan";
		Width = 1180;
		Height = 780;
		MinWidth = 900;
		MinHeight = 600;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		SettingsColumn = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
		ScannerBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
		RefreshButton = Look(new Button { Content = "↻", Margin = new Thickness(6, 0, 0, 0), MinWidth = 0 }, "secondary");
		ScannerState = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
		ResolutionBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
		FeedCard = Card(new Thickness(0, 12, 0, 0));
		AutoSizeRow = new StackPanel { Orientation = Orientation.Horizontal };
		AutoSizeCheck = Look(new CheckBox { Content = "Size of each page found by the scanner" }, "switch");
		FeedSizeBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
		FeedWidthBox = new TextBox();
		FeedHeightBox = new TextBox();
		FeedUnit = UnitText();
		FeedSizeHint = new HintMark();
		DuplexRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
		DuplexCheck = Look(new CheckBox { Content = "Both sides" }, "switch");
		FeedButtons = Buttons();
		FeedColour = ModeButton("Colour", "Colour");
		FeedGrey = ModeButton("Grey", "Grey");
		FeedBlackWhite = ModeButton("B/W", "BlackWhite");
		FeedColourKind = KindBox("Colour");
		FeedGreyKind = KindBox("Grey");
		FeedBlackWhiteKind = KindBox("BlackWhite");
		FeedAutoRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
		FeedAuto = ModeButton("Auto", "Auto", auto: true);
		BedCard = Card(new Thickness(0, 12, 0, 0));
		SizeBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
		BedWidthBox = new TextBox();
		BedHeightBox = new TextBox();
		BedUnit = UnitText();
		PreviewButton = Stretched(Look(new Button { Content = "Preview" }, "secondary"));
		RemoveAllButton = Stretched(Look(new Button { Content = "Remove frames" }, "secondary"));
		BedButtons = Buttons();
		BedColour = ModeButton("Colour", "Colour");
		BedGrey = ModeButton("Grey", "Grey");
		BedBlackWhite = ModeButton("B/W", "BlackWhite");
		BedColourKind = KindBox("Colour");
		BedGreyKind = KindBox("Grey");
		BedBlackWhiteKind = KindBox("BlackWhite");
		BedAutoRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
		BedAuto = ModeButton("Auto", "Auto", auto: true);
		ProfileBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "No profile" };
		SaveProfileButton = Look(new Button { Content = "Save…", Margin = new Thickness(6, 0, 0, 0), MinWidth = 0 }, "secondary");
		DeleteProfileButton = Look(new Button { Content = "Delete", Margin = new Thickness(6, 0, 0, 0), MinWidth = 0 }, "secondary");
		BrightnessValue = SliderValue("0");
		BrightnessSlider = Slid(-100, 100, 0, 8);
		ContrastValue = SliderValue("0");
		ContrastSlider = Slid(-100, 100, 0, 8);
		LevelsBox = new LevelsControl { Margin = new Thickness(0, 0, 0, 8) };
		ThresholdRow = new Grid();
		ThresholdValue = SliderValue("128");
		ThresholdSlider = Slid(0, 255, 128, 8);
		InvertButton = Look(new ToggleButton { Content = "Invert" }, "chip");
		DescreenButton = Look(new ToggleButton { Content = "Descreen" }, "chip");
		ShowBed = Look(new RadioButton { Content = "Flatbed", GroupName = "preview" }, "subNavTab");
		ShowFeed = Look(new RadioButton { Content = "Feeder", GroupName = "preview" }, "subNavTab");
		Frames = new ScanFrames();
		LastText = new TextBlock { Text = "Last scan" };
		LastImage = new Image { Stretch = Avalonia.Media.Stretch.Uniform, Margin = new Thickness(0, 8, 0, 0) };
		StatusText = new TextBlock();
		Bar = new ProgressBar { Minimum = 0, Maximum = 100, Margin = new Thickness(0, 6, 0, 0) };
		StopButton = Look(new Button { Content = "Stop", Margin = new Thickness(12, 0, 0, 0) }, "danger");

		Build();
		// This must come after Build. It sets _adjustments, which the handlers read. It also moves
		// the sliders under _filling, so the handlers that are already attached do not save
		// anything.
		ShowAdjustments(Settings.Adjustments);

		Loaded += OnLoaded;
		Closing += OnClosing;
		Closed += OnClosed;
		// Tunnelling lets the window see Space before a focused button or check box does, so Space
		// scans rather than clicking that control.
		AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
		Frames.FrameMoving += OnFrameMoving;
		Frames.FramesChanged += OnFramesChanged;
		LevelsBox.Changed += OnLevelsChanged;
		// Until scanners are found, there are no abilities, so most controls start disabled.
		UpdateButtons();
	}

	/// <summary>Enables each button and box for what there is: a scanner and its sources, a scan running, frames drawn.</summary>
	void UpdateButtons()
	{
		// Nothing may be changed while a scan runs or while the window waits on the driver.
		bool idle = !Scanning && !_waiting;
		SourceAbilities? bed = _abilities?.Flatbed, feeder = _abilities?.Feeder;
		ScannerBox.IsEnabled = RefreshButton.IsEnabled = idle;
		ResolutionBox.IsEnabled = idle && _abilities is not null;
		foreach ((Button button, ScanMode mode) in new[] { (BedColour, ScanMode.Colour), (BedGrey, ScanMode.Grey),
			         (BedBlackWhite, ScanMode.BlackWhite), (BedAuto, ScanMode.Auto) })
			button.IsEnabled = idle && bed is not null && BedKind(mode) is not null;
		foreach ((Button button, ScanMode mode) in new[] { (FeedColour, ScanMode.Colour), (FeedGrey, ScanMode.Grey),
			         (FeedBlackWhite, ScanMode.BlackWhite), (FeedAuto, ScanMode.Auto) })
			button.IsEnabled = idle && feeder is not null && FeedKind(mode) is not null;
		foreach (ComboBox box in new[] { BedColourKind, BedGreyKind, BedBlackWhiteKind, FeedColourKind, FeedGreyKind, FeedBlackWhiteKind })
			box.IsEnabled = idle && box.ItemCount > 1;
		PreviewButton.IsEnabled = idle && bed is not null;
		RemoveAllButton.IsEnabled = idle && bed is not null && KeptFrames().Count > 0;
		SizeBox.IsEnabled = BedWidthBox.IsEnabled = BedHeightBox.IsEnabled = idle && bed is not null;
		DuplexCheck.IsEnabled = AutoSizeCheck.IsEnabled = idle;
		// The preview tabs stay usable while the window waits; only a running scan locks them.
		ShowBed.IsEnabled = ShowFeed.IsEnabled = !Scanning;
		StopButton.IsEnabled = Scanning;
	}

	/// <summary>Fills a source's kind boxes with what each mode offers there, choosing the kind kept for it, and shows only the modes it has.</summary>
	void FillKinds(ComboBox colour, ComboBox grey, ComboBox blackWhite, Button blackWhiteButton, StackPanel autoRow, Grid buttons,
		SourceAbilities? source, Dictionary<ScanMode, ScanKind> chosen)
	{
		foreach ((ComboBox box, ScanMode mode) in new[] { (colour, ScanMode.Colour), (grey, ScanMode.Grey), (blackWhite, ScanMode.BlackWhite) })
		{
			IReadOnlyList<ScanKind> kinds = Kinds(source, mode);
			_kinds[box] = kinds;
			box.ItemsSource = kinds.Select(ScanKinds.Name).ToList();
			// A kept kind the source no longer gives has an IndexOf of -1, so Math.Max falls back
			// to the first kind in the box.
			int kept = chosen.TryGetValue(mode, out ScanKind kind) ? kinds.ToList().IndexOf(kind) : -1;
			box.SelectedIndex = kinds.Count == 0 ? -1 : Math.Max(0, kept);
			box.IsVisible = kinds.Count > 0;
		}
		// PlaceButtons adds each button before its kind box, so the three buttons come out in the
		// order colour, grey, B/W. Only the first two are used here, because the B/W button is
		// passed in separately.
		Control[] shown = [.. buttons.Children.OfType<Button>()];
		shown[0].IsVisible = colour.IsVisible;
		shown[1].IsVisible = grey.IsVisible;
		blackWhiteButton.IsVisible = blackWhite.IsVisible;
		buttons.IsVisible = colour.IsVisible || grey.IsVisible || blackWhite.IsVisible;
		// The Auto row needs both the source and the host to support Auto.
		autoRow.IsVisible = source?.Auto == true && _host.Holds(ScanKind.Auto);
	}
}
