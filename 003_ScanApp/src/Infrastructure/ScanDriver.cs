/*
 * Wraps another scan driver and adjusts what passes through it using the per-scanner entries in
 * the app settings. FindAsync records scanner names by id. AbilitiesAsync later stores those names
 * with the reported glass size and levels, and returns the flatbed size with the user's width or
 * height where one is set. Every scan gets the user's brightness and contrast, and flatbed scans
 * given no area use the user's glass size. FindAsync has to run before AbilitiesAsync for the name
 * to be stored instead of the id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ArchiveTools.Shared.Scanning;

namespace ScanApp.Infrastructure;

public sealed class ScanDriver : IScanDriver
{
	private IScanDriver _scanners;
	/// <summary>
	/// Maps scanner id to name; only FindAsync fills it.
	/// </summary>
	private readonly Dictionary<string, string> _names;

	public ScanDriver(IScanDriver scanners)
	{
		_scanners = scanners;
		_names = new Dictionary<string, string>();
	}

	public ScanDriver() : this(Scanners.Driver) { }

	/// <summary>
	/// On other platforms no listener is created and the factory returns null.
	/// </summary>
	public static Func<Action, IDisposable?> Button => pressed => OperatingSystem.IsWindows() ? ScanButton.Listen(pressed) : null;

	public async Task<IReadOnlyList<ScannerInfo>> FindAsync()
	{
		var found = await _scanners.FindAsync();
		foreach (var scanner in found) _names[scanner.Id] = scanner.Name;
		return found;
	}

	public async Task<ScannerAbilities?> AbilitiesAsync(string id)
	{
		var abilities = await _scanners.AbilitiesAsync(id);
		if (abilities is null) return null;
		Keep(id, abilities);
		var bed = abilities.Flatbed;
		if (bed is null) return abilities;
		// For example, with a reported 216 × 297 mm, a user width of 210 and a height of 0, the
		// result is 210 × 297.
		var (width, height) = Glass(id, bed.WidthMm, bed.HeightMm);
		return abilities with { Flatbed = bed with { WidthMm = width, HeightMm = height } };
	}

	public Task<ScannedPicture> ScanBedAsync(string id, ScanSettings settings, ScanArea? area,
		IProgress<ScanProgress>? progress, CancellationToken token) =>
		_scanners.ScanBedAsync(id, Levels(id, settings), area ?? SetGlass(id), progress, token);

	public Task<FeedResult> FeedAsync(string id, ScanSettings settings, bool duplex, ScanArea? area,
		Action<ScannedPicture> page, IProgress<ScanProgress>? progress, CancellationToken token) =>
		_scanners.FeedAsync(id, Levels(id, settings) with { ScanAhead = App.Settings.ScanAhead },
			duplex, area, page, progress, token);

	private void Keep(string id, ScannerAbilities abilities)
	{
		// Uses the id as the name when FindAsync has not reported this scanner.
		var name = _names.TryGetValue(id, out var saved) ? saved : id;
		var (width, height) = abilities.Flatbed is { } bed ? (bed.WidthMm, bed.HeightMm) : (0.0, 0.0);
		// A scanner that reports no flatbed and no levels gets no new entry, but an existing entry
		// is still updated.
		if (abilities.Flatbed is null && abilities.Brightness is null && abilities.Contrast is null
			&& !App.Settings.Scanners.ContainsKey(id))
			return;
		// Saves only for a new entry or when something reported has changed, so repeated identical
		// reports never rewrite the settings.
		if (!App.Settings.Scanners.TryGetValue(id, out var settings))
			App.Settings.Scanners[id] = settings = new ScannerSettings();
		else if (settings.Name == name && settings.SaidWidth == width && settings.SaidHeight == height
			&& settings.SaidBrightness == abilities.Brightness && settings.SaidContrast == abilities.Contrast)
			return;
		settings.Name = name;
		settings.SaidWidth = width;
		settings.SaidHeight = height;
		settings.SaidBrightness = abilities.Brightness;
		settings.SaidContrast = abilities.Contrast;
		App.SaveSettings();
	}

	private static ScanSettings Levels(string id, ScanSettings settings)
	{
		if (!App.Settings.Scanners.TryGetValue(id, out var said)) return settings;
		// The user's values replace whatever the caller passed, even when they are null.
		return settings with { Brightness = said.Brightness, Contrast = said.Contrast };
	}

	private static (double Width, double Height) Glass(string id, double width, double height)
	{
		if (!App.Settings.Scanners.TryGetValue(id, out var said)) return (width, height);
		return (said.Width > 0 ? said.Width : width, said.Height > 0 ? said.Height : height);
	}

	private static ScanArea? SetGlass(string id)
	{
		// Returns null only when neither dimension is set. For example, Width 0, Height 280 and
		// SaidWidth 216 give the area (0, 0, 216, 280).
		if (!App.Settings.Scanners.TryGetValue(id, out var said) || said.Width <= 0 && said.Height <= 0) return null;
		return new ScanArea(0, 0,
			said.Width > 0 ? said.Width : said.SaidWidth,
			said.Height > 0 ? said.Height : said.SaidHeight);
	}
}
