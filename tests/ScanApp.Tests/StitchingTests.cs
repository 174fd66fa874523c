/*
 * Builds synthetic pages and cuts them into overlapping parts with known placements, then checks
 * that Aligner recovers those placements and Compositor rebuilds the page from them. Page draws
 * seeded random shapes, so one seed always gives the same page. Part resamples a page through a
 * Similarity that maps part pixels onto page pixels. Between combines the aligner's places of two
 * parts into their relative placement, which each test compares with the placement used to cut
 * them.
 */
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Processing.Stitching;

namespace ScanApp.Tests;

public class StitchingTests
{
    /// <summary>
    /// Every raster made here is marked at 150 dpi.
    /// </summary>
    const double Dpi = 150;

    // A page with lines, rings and boxes drawn on it, the same for the same seed.
    internal static Raster Page(int width, int height, int seed)
    {
        var page = Raster.Filled(width, height, Bgr.White, true, Dpi);
        var random = new Random(seed);
        // 160 shapes, cycling box, stroke and ring by n % 3, each in a grey from 0 to 159 so it
        // stands out on white.
        for (int n = 0; n < 160; n++)
        {
            var ink = (byte)random.Next(0, 160);
            int x = random.Next(width), y = random.Next(height);
            switch (n % 3)
            {
                case 0:
                    page.FillPolygon([(x, y), (x + random.Next(8, 40), y), (x + random.Next(8, 40), y + random.Next(8, 40)), (x, y + random.Next(8, 30))], new Bgr(ink, ink, ink));
                    break;
                case 1:
                    double angle = random.NextDouble() * Math.PI, length = random.Next(30, 120);
                    double dx = Math.Cos(angle) * length, dy = Math.Sin(angle) * length, nx = -dy / length * 1.5, ny = dx / length * 1.5;
                    page.FillPolygon([(x + nx, y + ny), (x + dx + nx, y + dy + ny), (x + dx - nx, y + dy - ny), (x - nx, y - ny)], new Bgr(ink, ink, ink));
                    break;
                default:
                    int r = random.Next(5, 20);
                    // 24 corners 15 degrees apart approximate a filled disc of radius r.
                    page.FillPolygon([.. Enumerable.Range(0, 24).Select(k => (x + r * Math.Cos(k * Math.PI / 12), y + r * Math.Sin(k * Math.PI / 12)))], new Bgr(ink, ink, ink));
                    break;
            }
        }
        return page;
    }

    // A part as a scanner would give it: the page seen through a placement from the part onto the page.
    internal static Raster Part(Raster page, Similarity partToPage, int width, int height)
    {
        var part = new Raster(width, height, 1, null, Dpi, Dpi);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Maps the pixel centre, then shifts back half a pixel so the integer parts of gx
                // and gy index the top-left of the four page pixels to blend.
                var p = partToPage.Apply(x + .5, y + .5);
                // Clamping to size - 1.001 keeps x0 + 1 and y0 + 1 inside the page; for width 720,
                // gx is at most 718.999, so x0 = 718 and x0 + 1 = 719.
                double gx = Math.Clamp(p.X - .5, 0, page.Width - 1.001), gy = Math.Clamp(p.Y - .5, 0, page.Height - 1.001);
                int x0 = (int)gx, y0 = (int)gy;
                double fx = gx - x0, fy = gy - y0;
                // Indexes the page as one byte per pixel, row by row.
                byte At(int i, int j) => page.Pixels[j * page.Width + i];
                // Bilinear blend: fx = 0.25 and fy = 0 give 0.75 of the left pixel plus 0.25 of
                // the right one, rounded.
                part.Pixels[y * width + x] = (byte)Math.Round(
                    (At(x0, y0) * (1 - fx) + At(x0 + 1, y0) * fx) * (1 - fy) + (At(x0, y0 + 1) * (1 - fx) + At(x0 + 1, y0 + 1) * fx) * fy);
            }
        return part;
    }

    static Similarity Between(Alignment alignment, int i, int j) => alignment.Places[i].Inverse().After(alignment.Places[j]);

    [Fact]
    public void Parts_are_lined_up_where_they_were_cut_and_a_stray_is_left_unmatched()
    {
        var page = Page(720, 520, 1);
        var turned = Similarity.Of(3, 1, 300, 10);
        // Part 1 is cut from the same page through turned; part 2 comes from a page with another
        // seed, so it shares no content with the others.
        var inputs = new List<StitchInput>
        {
            new() { Image = Part(page, Similarity.Of(0, 1, 0, 0), 420, 520) },
            new() { Image = Part(page, turned, 400, 480) },
            new() { Image = Part(Page(300, 300, 7), Similarity.Identity, 300, 300) },
        };

        var alignment = Aligner.Align(inputs, null, CancellationToken.None);

        // Unmatched lists input indices, and index 2 is the stray.
        Assert.Equal([2], alignment.Unmatched);
        var found = Between(alignment, 0, 1);
        Assert.Equal(turned.Degrees, found.Degrees, 0.1);
        var centre = new PointD(200, 240);
        // Beyond the angle, the two placements must map a point in the middle of part 1 to within
        // one pixel of each other.
        Assert.True((found.Apply(centre) - turned.Apply(centre)).Length < 1, $"{found} against {turned}");
    }

    [Fact]
    public void The_sheet_has_the_pages_size_and_away_from_the_seams_its_pixels()
    {
        var page = Page(600, 400, 2);
        // Two parts 380 wide, offset by 220, overlap by 160 columns and together span the page's
        // 600 columns.
        var inputs = new List<StitchInput>
        {
            new() { Image = Part(page, Similarity.Identity, 380, 400) },
            new() { Image = Part(page, Similarity.Of(0, 1, 220, 0), 380, 400) },
        };

        var result = Compositor.Compose(Aligner.Align(inputs, null, CancellationToken.None), false, null, CancellationToken.None);

        // A pixel or two of slack allows for rounding of the sheet bounds.
        Assert.InRange(result.Sheet.Width, 599, 602);
        Assert.InRange(result.Sheet.Height, 399, 402);
        Assert.NotEmpty(result.Seams);
        Assert.Empty(result.Holes);
        Assert.True(result.Covered.Count(c => c) > 0.99 * result.Covered.Length);
        // Part 0 was cut at identity, so the inverse of its place maps sheet pixels back onto page
        // pixels.
        var onPage = result.Places[0].Inverse();
        var off = new List<int>();
        for (int y = 20; y < 380; y += 3)
            for (int x = 20; x < 580; x += 3)
            {
                // Points within 6 pixels of any seam point are skipped, because pixels there are
                // blended from both parts.
                if (result.Seams.Any(s => Math.Abs(s.X - x) < 6 && Math.Abs(s.Y - y) < 6)) continue;
                var p = onPage.Apply(x + .5, y + .5);
                off.Add(Math.Abs(result.Sheet.Pixels[y * result.Sheet.Width + x] - page.Pixels[(int)p.Y * page.Width + (int)p.X]));
            }
        // The mean absolute grey difference over the sampled grid must stay below 4 on the 0..255
        // scale.
        Assert.True(off.Average() < 4, $"off by {off.Average()} on average");
    }

    [Fact]
    public void Placed_parts_are_set_down_where_they_were_put_and_a_gap_is_a_hole()
    {
        var page = Page(600, 300, 3);
        // Placed puts part 0 at (100, 50) and part 1 at (380, 50): 280 apart while each is 250
        // wide, which leaves a 30-column gap, although their content is 300 apart.
        var inputs = new List<StitchInput>
        {
            new() { Image = Part(page, Similarity.Identity, 250, 300), Placed = Similarity.Of(0, 1, 100, 50) },
            new() { Image = Part(page, Similarity.Of(0, 1, 300, 0), 250, 300), Placed = Similarity.Of(0, 1, 380, 50) },
        };

        var alignment = Aligner.Align(inputs, null, CancellationToken.None, asPlaced: true);
        // With asPlaced the aligner keeps the given placements, so part 1 sits 280 from part 0
        // rather than at the 300 its content would give.
        Assert.Equal(Similarity.Of(0, 1, 280, 0), Between(alignment, 0, 1));

        var result = Compositor.Compose(alignment, true, null, CancellationToken.None);
        var hole = Assert.Single(result.Holes);
        // The hole reads as x, y, width, height on the sheet: columns 250 to 280 over all 300
        // rows, which the Covered checks at columns 260 and 240 confirm.
        Assert.Equal((250, 0, 30, 300), hole);
        Assert.False(result.Covered[100 * result.Sheet.Width + 260]);
        Assert.True(result.Covered[100 * result.Sheet.Width + 240]);
    }
}
