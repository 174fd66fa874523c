/*
 * Calls the scanner driver directly, the way the scan window does, against SANE's test scanner. It
 * checks that the scanner is found with its abilities, that flatbed scans match the area and
 * colour asked for, and that the feeder gives ten pages. It also checks that cancelling leaves the
 * driver usable and that a colour scan converts into each kind of ScanKinds output. Scans come
 * back as encoded bytes and are decoded through PictureFile.
 */
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Processing.Imaging.Codecs;
using ArchiveTools.Shared.Scanning;

namespace ScanApp.Tests;

// Against SANE's test backend (test:0, set up by stubs/sane through SANE_CONFIG_DIR), as the scan window calls it.
public class ScanningTests
{
    const string Id = "test:0";
    /// <summary>
    /// 50 × 30 mm from the bed's corner.
    /// </summary>
    static readonly ScanArea Area = new(0, 0, 50, 30);

    static DecodedPicture Decoded(ScannedPicture scanned) => PictureFile.Decode(new MemoryStream(scanned.Data));

    [Fact]
    public async Task The_test_scanner_is_found_with_its_flatbed_and_feeder()
    {
        Assert.Contains(await Scanners.Driver.FindAsync(), s => s.Id == Id);
        var abilities = await Scanners.Driver.AbilitiesAsync(Id);
        Assert.NotNull(abilities?.Flatbed);
        Assert.NotNull(abilities.Feeder);
        Assert.Equal(297, abilities.Flatbed.WidthMm, 0);
        Assert.Equal(297, abilities.Flatbed.HeightMm, 0);
        Assert.Contains(75, abilities.Resolutions);
    }

    [Theory]
    [InlineData(ScanColour.Colour, 3)]
    [InlineData(ScanColour.Grey, 1)]
    [InlineData(ScanColour.BlackWhite, 1)]
    public async Task The_flatbed_scans_an_area_in_each_colour(ScanColour colour, int channels)
    {
        var scanned = await Scanners.Driver.ScanBedAsync(Id, new ScanSettings(75, colour, ScanFormat.Png), Area, null, CancellationToken.None);
        var picture = Decoded(scanned);
        // 50 mm at 75 dpi is 50 × 75 / 25.4 ≈ 147.6 pixels, and 30 mm is about 88.6, each within
        // 2.
        Assert.Equal(50 * 75 / 25.4, picture.Width, 2.0);
        Assert.Equal(30 * 75 / 25.4, picture.Height, 2.0);
        Assert.Equal(channels, picture.Channels);
        // Black and white comes back with one channel, stored as Bilevel.
        if (colour == ScanColour.BlackWhite) Assert.Equal(StoredKind.Bilevel, picture.Header.Kind);
    }

    [Fact]
    public async Task The_feeder_gives_ten_pages_and_a_cancelled_scan_stops()
    {
        int pages = 0;
        var fed = await Scanners.Driver.FeedAsync(Id, new ScanSettings(50, ScanColour.Grey, ScanFormat.Png), false, Area,
            _ => pages++, null, CancellationToken.None);
        Assert.Equal(10, pages);
        Assert.Null(fed.Fault);

        // An already cancelled token makes the scan throw OperationCanceledException or a
        // subclass. The next scan still returns a picture.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Scanners.Driver.ScanBedAsync(Id,
            new ScanSettings(75, ScanColour.Colour, ScanFormat.Png), Area, null, new CancellationToken(true)));
        var after = await Scanners.Driver.ScanBedAsync(Id, new ScanSettings(75, ScanColour.Grey, ScanFormat.Png), Area, null, CancellationToken.None);
        Assert.True(Decoded(after).Width > 0);
    }

    [Fact]
    public async Task A_scan_is_made_into_each_kind_asked_for()
    {
        var scanned = await Scanners.Driver.ScanBedAsync(Id, new ScanSettings(75, ScanColour.Colour, ScanFormat.Png), Area, null, CancellationToken.None);
        Raster Made(ScanKind kind) => ScanKinds.Written(PictureFile.ToRaster(Decoded(scanned)), kind, new ScanAdjustments());

        foreach (var kind in new[] { ScanKind.Threshold, ScanKind.Dithered })
        {
            var bilevel = Made(kind);
            Assert.Equal(PixelKind.Bilevel, bilevel.Kind);
            // Threshold and dithered output both leave only 0 and 255 in the pixels.
            Assert.All(bilevel.Pixels, p => Assert.True(p is 0 or 255));
        }
        var colours = Made(ScanKind.Colour16);
        Assert.Equal(PixelKind.Palette, colours.Kind);
        // Colour16 gives a palette picture of 2 to 16 colours, and Grey4 a grey picture of 2 to 4
        // levels.
        Assert.InRange(Quantizer.ColoursOf(colours, 256).Count, 2, 16);
        var greys = Made(ScanKind.Grey4);
        Assert.True(greys.IsGray);
        Assert.InRange(greys.Pixels.Distinct().Count(), 2, 4);
    }
}
