using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging.Codecs;
using Serilog;

namespace ArchiveTools.Shared.Scanning
{
    /// <summary>
    /// The scanner, through SANE. SANE says what the hardware can do (sources, modes, resolution
    /// steps, reach, levels, a cropping switch on the feeder) and fetches what it was told to:
    /// one page from the flatbed, or the feeder's stack page by page, with duplex where the
    /// scanner offers it. The cropping switch is turned on when no area is asked for and off
    /// when one is; the resolution used is the scanner's answer; unsupported modes throw.
    /// </summary>
    public static class SaneScanners
    {
        /// <summary>
        /// The SANE surface, for callers that test what they do with a scanner rather than SANE.
        /// </summary>
        public static IScanDriver Driver { get; } = new Calls();

        private sealed class Calls : IScanDriver
        {
            public Task<IReadOnlyList<ScannerInfo>> FindAsync()
                => SaneScanners.FindAsync();

            public Task<ScannerAbilities?> AbilitiesAsync(string id)
                => SaneScanners.AbilitiesAsync(id);

            public Task<ScannedPicture> ScanBedAsync(
                string id, ScanSettings settings, ScanArea? area,
                IProgress<ScanProgress>? progress, CancellationToken token)
                => SaneScanners.ScanBedAsync(id, settings, area, progress, token);

            public Task<FeedResult> FeedAsync(
                string id, ScanSettings settings, bool duplex, ScanArea? area,
                Action<ScannedPicture> page, IProgress<ScanProgress>? progress,
                CancellationToken token)
                => SaneScanners.FeedAsync(id, settings, duplex, area, page, progress, token);
        }

        /// <summary>Probes the attached scanners. Requires SANE installed.</summary>
        public static Task<IReadOnlyList<ScannerInfo>> FindAsync() => Task.Run(() =>
        {
            // Every SANE call in this class runs inside this gate, so only one of these operations
            // uses SANE at a time, and a feed holds it throughout.
            using var _ = Sane.Gate.EnterScope();
            Sane.Start();
            var found = new List<ScannerInfo>();
            found.AddRange(Sane.Devices().Select(d =>
            {
                // When vendor and model are both empty, the device name is used instead.
                var maker = (d.Vendor + " " + d.Model).Trim();
                return new ScannerInfo(d.Name, maker.Length > 0 ? maker : d.Name);
            }));
            return (IReadOnlyList<ScannerInfo>)found;
        });

        /// <summary>What the hardware does, probed without taking anything: each source's own
        /// reach and resolutions, with the feeder's read once its page size is opened to the full.</summary>
        public static Task<ScannerAbilities?> AbilitiesAsync(string id) => Task.Run(() =>
        {
            using var _ = Sane.Gate.EnterScope();
            Sane.Start();
            using var scanner = new Scanner(id);
            var sources = Sources.Of(scanner);
            // Each probe switches the source, so the scanner is left on whichever source was
            // probed last, and brightness and contrast are read under it.
            var flatbed = sources.Flatbed is { } f ? Abilities(scanner, sources, f) : null;
            var feeder = sources.Feeder is { } t ? Abilities(scanner, sources, t) : null;
            if (flatbed is null && feeder is null) return null;
            var brightness = Level(scanner["brightness"]);
            var contrast = Level(scanner["contrast"]);
            if (flatbed is not null && feeder is not null)
            {
                // The offered resolutions are those both sources accept: a flatbed with {75, 150,
                // 300, 600} and a feeder with {150, 300, 600, 1200} give {150, 300, 600}. With
                // nothing in common, the flatbed's list is offered.
                var steps = flatbed.Resolutions.Intersect(feeder.Resolutions).ToList();
                return new ScannerAbilities(flatbed, feeder, sources.Duplex,
                    steps.Count > 0 ? steps : flatbed.Resolutions,
                    flatbed.OpticalDpi, flatbed.Formats)
                { Brightness = brightness, Contrast = contrast };
            }
            var only = (flatbed ?? feeder)!;
            return new ScannerAbilities(flatbed, feeder, sources.Duplex, only.Resolutions,
                    only.OpticalDpi, only.Formats)
                { Brightness = brightness, Contrast = contrast };
        });

        /// <summary>Captures the bed. The scanner is opened and closed within the call.</summary>
        public static Task<ScannedPicture> ScanBedAsync(
            string id, ScanSettings settings, ScanArea? area,
            IProgress<ScanProgress>? progress, CancellationToken token) => Task.Run(() =>
            {
                using var _ = Sane.Gate.EnterScope();
                Sane.Start();
                using var scanner = new Scanner(id);
                var sources = Sources.Of(scanner);
                var flatbed = sources.Flatbed
                    ?? throw new InvalidOperationException("This scanner has no flatbed.");
                sources.Choose(scanner, flatbed, duplex: false);
                var dpi = Prepare(scanner, settings, area);
                // Cancelling aborts SANE from the token's thread, so a pending read returns
                // Cancelled and surfaces as OperationCanceledException.
                using var abort = token.Register(() => Sane.Cancel(scanner.Handle));
                try
                {
                    var status = Sane.Begin(scanner.Handle);
                    if (status == Sane.Status.Cancelled)
                        throw new OperationCanceledException(token);
                    Sane.Check(status, "starting the scan");
                    var image = ReadImage(scanner, page: 1, progress, token);
                    return Encode(image, settings.Format, dpi);
                }
                finally
                {
                    // This ends the acquisition whether the page was read, failed or was
                    // cancelled. It runs before the registration is removed and the handle closed.
                    Sane.Cancel(scanner.Handle);
                }
            }, token);

        /// <summary>
        /// Pulls the feeder's stack, handing each page to @page once it is encoded. Stops when
        /// the feeder is empty, when the scanner fails, when a page cannot be written, or on cancel.
        /// </summary>
        public static Task<FeedResult> FeedAsync(
            string id, ScanSettings settings, bool duplex, ScanArea? area,
            Action<ScannedPicture> page, IProgress<ScanProgress>? progress,
            CancellationToken token) => Task.Run(() =>
            {
                using var _ = Sane.Gate.EnterScope();
                Sane.Start();
                return Feed(id, settings, duplex, area, page, progress, token);
            }, token);

        /// <summary>
        /// The feeder feed: pages are read here, and one saver task encodes and hands them on
        /// while SANE is already reading the next.
        /// </summary>
        private static FeedResult Feed(
            string id, ScanSettings settings, bool duplex, ScanArea? area,
            Action<ScannedPicture> page, IProgress<ScanProgress>? progress,
            CancellationToken token)
        {
            using var scanner = new Scanner(id);
            var sources = Sources.Of(scanner);
            var adf = sources.Feeder ?? throw new InvalidOperationException(
                "This scanner has no document feeder.");
            if (duplex && !sources.Duplex)
                throw new InvalidOperationException("The scanner refused duplex.");
            sources.Choose(scanner, adf, duplex);
            // The page-size knobs are set before the crop switch and Prepare, so the corner bounds
            // Prepare reads are the ones the new page size leaves. The requested dpi is used here
            // because the resolution is not set yet.
            PageSize(scanner, area, settings.Dpi);
            // The scanner's own crop finds each page's size where no area is asked for.
            var cropper = Cropper(o => scanner[o]);
            if (cropper is not null)
                scanner.Set(cropper.Name, area is null ? 1 : 0);
            var dpi = Prepare(scanner, settings, area);
            // Where the feeder has its own paper sensor, the feed ends once that reads empty
            // rather than waiting for the scanner to refuse the next page.
            var sensor = PaperSensor(o => scanner[o]);
            var started = System.Diagnostics.Stopwatch.StartNew();
            Log.Information("SANE feed started on {Scanner}: {Dpi} dpi, {Colour}, {Sides}, {Format}, {Area}",
                id, dpi, settings.Colour, duplex ? "both sides" : "front only", settings.Format,
                area is null ? (cropper is null ? "the whole feeder" : $"each page's size, found by {cropper.Name}")
                    : $"{area.Width:0.#} × {area.Height:0.#} mm");
            // The collection is unbounded, so the reader never waits for the saver, and pages not
            // yet saved are held in memory.
            var pages = new BlockingCollection<Lines>();
            try
            {
                Exception? failed = null;
                var saved = 0;
                // Saving overlaps the feed so reading the next page can start before the last
                // one is on disk.
                var saver = Task.Run(() =>
                {
                    foreach (var raw in pages.GetConsumingEnumerable())
                        if (failed is null)
                            try
                            {
                                page(Encode(raw, settings.Format, dpi));
                                saved++;
                            }
                            catch (Exception saveFailure)
                            {
                                // A page that cannot be written stops the feed: the reader
                                // sees the failure and pulls no more pages.
                                failed = saveFailure;
                            }
                });
                var pulled = 0;
                string? end = null;
                var sensed = false;
                // Cancelling aborts SANE from the token's thread, so a pending Begin or Read can
                // return Cancelled.
                using var abort = token.Register(() => Sane.Cancel(scanner.Handle));
                try
                {
                    while (!token.IsCancellationRequested && failed is null)
                    {
                        // The sensor is checked before every page. An unreadable sensor counts as
                        // not empty, and the loop goes on to Begin.
                        if (FeederEmpty(sensor, o => TryWord(scanner, o)))
                        {
                            sensed = true;
                            break;
                        }
                        var status = Sane.Begin(scanner.Handle);
                        // Cancelled and NoDocuments end the feed without a fault; NoDocuments is
                        // the scanner refusing the next page.
                        if (status is Sane.Status.Cancelled or Sane.Status.NoDocuments)
                            break;
                        if (status != Sane.Status.Good)
                        {
                            // Any other status ends the feed with its message as the result's
                            // fault. The pages already pulled are kept, and nothing is thrown.
                            end = new SaneException(status, "starting the next page").Message;
                            break;
                        }
                        try
                        {
                            // The add takes no token, so a page already read is not dropped on
                            // cancel. Because the collection is unbounded, Add does not wait.
                            pages.Add(ReadImage(scanner, pulled + 1, progress, token),
                                CancellationToken.None);
                            pulled++;
                        }
                        catch (OperationCanceledException)
                        {
                            // A page cancelled mid-read is dropped and not counted.
                            break;
                        }
                        catch (SaneException fault)
                        {
                            // A read fault keeps the earlier pages; the half-read page is lost.
                            end = fault.Message;
                            break;
                        }
                    }
                }
                finally
                {
                    // The scanner is stopped first; the saver then finishes the pages it holds.
                    Sane.Cancel(scanner.Handle);
                    pages.CompleteAdding();
                    // The wait takes no token, so every pulled page is encoded and handed on
                    // before the result returns, even after a cancel. The saver catches its own
                    // failures.
                    saver.Wait(CancellationToken.None);
                }
                Log.Information("SANE feed ended at {At:0.0} s: {Pages} pages, {Fault}{Sensed}",
                    started.Elapsed.TotalSeconds, pulled, end ?? "no fault",
                    sensed ? ", the feeder's sensor read empty" : "");
                // Pages already handed to @page stay handed; the write failure still throws.
                if (failed is not null)
                    throw new InvalidOperationException("A page could not be written: " + failed.Message, failed);
                // Zero pages with no fault and no cancel is reported as an empty feeder. A cancel
                // with zero pages returns no message.
                if (pulled == 0 && end is null && !token.IsCancellationRequested)
                    end = "The feeder is empty.";
                return new(pulled, end);
            }
            finally { pages.Dispose(); }
        }

        /// <summary>The paper sensor's reading, or null where the scanner will not give it.</summary>
        private static int? TryWord(Scanner scanner, Sane.Option option)
        {
            try
            {
                return Sane.GetWord(scanner.Handle, option);
            }
            catch (SaneException)
            {
                return null;
            }
        }

        /// <summary>
        /// Applies the chosen colour mode, bit depth and area to the scanner. Throws when a mode
        /// or depth this scanner does not offer is asked for.
        /// </summary>
        private static int Prepare(Scanner scanner, ScanSettings settings, ScanArea? area)
        {
            // It is declared as returning a string so it can stand in a switch arm or a tuple; it
            // always throws.
            string Refused(string what)
                => throw new InvalidOperationException("This scanner cannot scan in " + what + ".");

            var modes = Modes.Of(scanner);
            var (mode, depth) = settings.Colour switch
            {
                ScanColour.Colour => (modes.Colour ?? Refused("colour"), 8),
                ScanColour.Colour48 => (modes.Colour ?? Refused("48-bit colour"), 16),
                ScanColour.Grey => (modes.Grey ?? Refused("grey"), 8),
                ScanColour.Grey16 => (modes.Grey ?? Refused("16-bit grey"), 16),
                ScanColour.BlackWhite => modes.BlackWhite is { } black
                    ? (black, 0)
                    : (modes.Grey ?? Refused("black and white"), 1),
                ScanColour.ColourThreshold => (Refused("eight colours"), 0),
                _ => (Refused("a mode it chooses itself"), 0)
            };
            // The mode is set before the depth because every setting re-reads the options, and the
            // depths on offer can follow the mode.
            if (scanner["mode"] is not null) scanner.SetText("mode", mode);
            if (depth > 0)
            {
                if (scanner["depth"] is { } depthOption)
                {
                    if (!Allows(depthOption, depth))
                        Refused($"{depth}-bit {(settings.Colour == ScanColour.Colour48 ? "colour" : "grey")}");
                    scanner.Set("depth", depth);
                }
                else if (depth != 8)
                {
                    Refused(settings.Colour switch
                    {
                        ScanColour.Colour48 => "48-bit colour",
                        ScanColour.Grey16 => "16-bit grey",
                        _ => "black and white"
                    });
                }
            }
            var dpi = settings.Dpi;
            if (scanner["resolution"] is { } resolution)
            {
                scanner.Set("resolution", Word(resolution, dpi));
                // The scanner's own answer is what every later metre calculation on this
                // scan must use, not what was asked for.
                if (scanner["resolution"] is { } settled)
                    dpi = (int)Math.Round(Number(settled, Sane.GetWord(scanner.Handle, settled)));
            }
            // The area comes after the resolution because corners given in pixels are converted
            // with the settled dpi.
            Area(scanner, area, dpi);
            SetLevel(scanner, "brightness", settings.Brightness);
            SetLevel(scanner, "contrast", settings.Contrast);
            // This is measured only after mode, depth, resolution, area and levels are set, so the
            // estimate is for the scan as it will run.
            var expected = Sane.Measure(scanner.Handle);
            // Each page is gathered in one MemoryStream and copied to one byte array, and both are
            // bounded by int, so anything above 1.9e9 bytes is refused. For example, 100,000 bytes
            // a line over 20,000 lines is 2e9 and is refused. An unknown line count skips the
            // check.
            if (expected.Lines > 0 && (double)expected.BytesPerLine * expected.Lines > 1.9e9)
                throw new InvalidOperationException($"The area at {dpi} dpi is too large to scan here: choose a lower resolution.");
            return dpi;
        }

        /// <summary>
        /// Sets the scan area's corners from @area in mms; without an area, the corners go to
        /// the scanner's full reach.
        /// </summary>
        private static void Area(Scanner scanner, ScanArea? area, int dpi)
        {
            void Place(string name, double? mm, bool least)
            {
                // Only active, settable corners are set.
                if (scanner[name] is not { Settable: true } option) return;
                var (low, high) = Bounds(option);
                // A given edge is converted and held inside the knob's constraint. With no area,
                // top-left goes to its low end and bottom-right to its high end.
                var word = mm is { } edge
                    ? Held(option, Word(option, FromMillimetres(option, edge, dpi)))
                    : least ? low : high;
                scanner.Set(name, word);
            }

            Place("tl-x", area?.X, least: true);
            Place("tl-y", area?.Y, least: true);
            Place("br-x", area is null ? null : area.X + area.Width, least: false);
            Place("br-y", area is null ? null : area.Y + area.Height, least: false);
        }

        /// <summary>
        /// What one source can do, read once it is chosen, because the same scanner reaches
        /// to different distances from different sources.
        /// </summary>
        private static SourceAbilities Abilities(Scanner scanner, Sources sources, string source)
        {
            // This sets the mode as a side effect, which is why the mode is set again below.
            bool Answers(string? mode, int depth)
            {
                if (mode is null) return false;
                scanner.SetText("mode", mode);
                return scanner["depth"] is { } option && Allows(option, depth);
            }

            sources.Choose(scanner, source, duplex: false);
            var feeder = source == sources.Feeder;
            // The feeder's page size is opened to its far end so the reach read below is the
            // largest it takes. The dpi goes unused when no mm is given.
            if (feeder) PageSize(scanner, area: null, dpi: 0);
            var modes = Modes.Of(scanner);
            var colour = modes.Colour is not null;
            var grey = modes.Grey is not null;
            // A backend without a mode option is judged by what its scan parameters say.
            if (scanner["mode"] is null)
            {
                // With no mode option, a Gray frame means grey only, and any other frame means
                // colour only.
                var answer = Sane.Measure(scanner.Handle);
                colour = answer.Format != Sane.Frame.Gray;
                grey = answer.Format == Sane.Frame.Gray;
            }
            var colour48 = Answers(modes.Colour, 16);
            var grey16 = Answers(modes.Grey, 16);
            var bw = Answers(modes.Grey, 1);
            var mode = modes.Colour ?? modes.Grey;
            // Resolutions and reach are read under colour, or under grey where there is no colour
            // mode.
            if (mode is not null) scanner.SetText("mode", mode);
            var steps = Resolutions(scanner["resolution"]);
            // The reach is read from the scan area's corner knobs; a dimension it cannot state is 0.
            var width = Extent(scanner, "tl-x", "br-x");
            var height = Extent(scanner, "tl-y", "br-y");
            var jpeg = new[] { ScanFormat.Tiff, ScanFormat.Png };
            var cropper = feeder && Cropper(o => scanner[o]) is not null;
            return new SourceAbilities(colour, grey, modes.BlackWhite is not null || bw,
                width, height, cropper, steps, 0, jpeg, Array.Empty<ScanFormat>())
            { Colour48 = colour48, Grey16 = grey16 };
        }

        private static List<int> Resolutions(Sane.Option? option)
        {
            if (option is null) return new List<int>();
            // A list is taken as it stands; a range is offered at the usual steps it allows.
            if (option.Constraint == Sane.Constraint.WordList)
                return option.Words.Select(w => (int)Math.Round(Number(option, w))).Distinct()
                    .Where(d => d > 0).Order().ToList();
            if (option.Constraint != Sane.Constraint.Range)
                return new List<int>();
            // A range of 50 to 1200 with quantum 25 gives 75, 100, 150, 200, 300, 400, 600, 800
            // and 1200; 240 misses the step. Any other constraint gives no resolutions.
            return UsualResolutions.Where(d => Allows(option, d)).ToList();
        }

        private static readonly int[] UsualResolutions = new[] { 75, 100, 150, 200, 240, 300, 400, 600, 800, 1200, 2400, 4800 };

        internal static readonly string[] CropOptions = new[] { "hwcrop", "swcrop" };

        /// <summary>The span from the near knob's low end to the far knob's high end, in mms;
        /// 0 where there is no far knob.</summary>
        private static double Extent(Scanner scanner, string start, string end)
        {
            // A br-x reaching 0 to 215.9 mm, with tl-x starting at 0, gives 215.9 mm.
            if (scanner[end] is not { } far) return 0;
            var bounds = Bounds(far);
            var near = scanner[start] is { } startOption ? Bounds(startOption).Low : 0;
            // The span is converted with the far knob's unit; a pixel knob uses the scanner's
            // current resolution.
            return Millimetres(scanner, far, bounds.High - near);
        }

        /// <summary>The scanner's own page cropping switch, where it has one.</summary>
        internal static Sane.Option? Cropper(Func<string, Sane.Option?> option)
            => CropOptions.Select(option).FirstOrDefault(o =>
                o is { Type: Sane.ValueType.Bool, Settable: true });

        /// <summary>
        /// The word a page size knob is set to: the mms asked for, in the knob's own unit and
        /// kept within its constraint; with nothing asked, the knob's far end, where it has one.
        /// </summary>
        internal static int? PageWord(Sane.Option option, double? mm, int dpi) => mm is { } edge
            ? Held(option, Word(option, FromMillimetres(option, edge, dpi)))
            : (Bounds(option).High is var far && far != int.MaxValue ? far : null);

        private static void PageSize(Scanner scanner, ScanArea? area, int dpi)
        {
            foreach (var (name, mm) in new (string, double?)[] {
                    ("page-width", area?.Width), ("page-height", area?.Height) })
                if (scanner[name] is { Settable: true, Type: Sane.ValueType.Int or Sane.ValueType.Fixed } option
                    && PageWord(option, mm, dpi) is { } word)
                    scanner.Set(name, word);
        }

        /// <summary>
        /// The feeder's own "page loaded" sensor (a sheet's presence, sensed physically), which
        /// is what decides when a feed is over, where the scanner has one.
        /// </summary>
        internal static Sane.Option? PaperSensor(Func<string, Sane.Option?> option)
        {
            var sensor = option("page-loaded");
            // Only an active bool that software can read counts. Otherwise the feed runs until the
            // scanner refuses a page.
            return sensor is { Type: Sane.ValueType.Bool, Active: true }
                && sensor.Capabilities.HasFlag(Sane.Capabilities.SoftDetect) ? sensor : null;
        }

        /// <summary>
        /// Only a reading of exactly 0 is empty; a null reading never ends the feed.
        /// </summary>
        internal static bool FeederEmpty(Sane.Option? sensor, Func<Sane.Option, int?> read)
            => sensor is not null && read(sensor) == 0;

        /// <summary>
        /// Reads one page: one acquisition per channel for a colour scanner, looping while SANE
        /// reports more frames of the same image.
        /// </summary>
        private static Lines ReadImage(
            Scanner scanner, int page, IProgress<ScanProgress>? progress, CancellationToken token)
        {
            var frames = new List<(Sane.Parameters Parameters, byte[] Data)>();
            var chunk = new byte[256 * 1024];
            while (true)
            {
                var parameters = Sane.Measure(scanner.Handle);
                var total = parameters.Lines > 0
                    ? (long)parameters.BytesPerLine * parameters.Lines : 0L;
                // Capacity is reserved only when the byte count is known and fits an int;
                // otherwise the stream grows as data arrives.
                using var buffer = new MemoryStream(total > 0 && total < int.MaxValue ? (int)total : 0);
                var reported = -1;
                while (true)
                {
                    var status = Sane.Read(scanner.Handle, chunk, out var length);
                    if (status == Sane.Status.Eof) break;
                    // The token is checked after every chunk, as well as SANE's own status.
                    if (status == Sane.Status.Cancelled || token.IsCancellationRequested)
                        throw new OperationCanceledException(token);
                    Sane.Check(status, "reading the scan");
                    buffer.Write(chunk, 0, length);
                    if (total > 0)
                    {
                        // For example, 1,310,720 of 5,242,880 bytes is 25. A value is reported
                        // only when the whole percent changes, and it is clamped because the data
                        // can exceed the estimate.
                        var percent = (int)(buffer.Length * 100 / total);
                        if (percent != reported)
                        {
                            reported = percent;
                            progress?.Report(new(page, Math.Clamp(percent, 0, 100)));
                        }
                    }
                }
                if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                frames.Add((parameters, buffer.ToArray()));
                // Gray and Rgb arrive as one frame. Single-colour frames go on until LastFrame,
                // each one started with another Begin.
                if (parameters.LastFrame || parameters.Format is Sane.Frame.Gray or Sane.Frame.Rgb)
                    break;
                var next = Sane.Begin(scanner.Handle);
                if (next == Sane.Status.Cancelled) throw new OperationCanceledException(token);
                Sane.Check(next, "starting the next colour");
            }
            // 100 is always reported at the end, even where the total was unknown and nothing was
            // reported before.
            if (progress is not null) progress.Report(new(page, 100));
            return Join(frames);
        }

        /// <summary>
        /// Frames (SANE frames of one image) joined into one image at the frame's bit depth:
        /// grey at 1 bit is flipped to the 1-is-black the TIFF profile gives, colour at 8 bits is
        /// 3 samples per pixel in bgr order, and colour at 16 bits is 3 bgr samples of 16 bits.
        /// </summary>
        internal static Lines Join(IReadOnlyList<(Sane.Parameters Parameters, byte[] Data)> frames)
        {
            var parameters = frames[0].Parameters;
            var width = parameters.PixelsPerLine;
            var stride = parameters.BytesPerLine;
            // With no line count known ahead, the height comes from the data that arrived:
            // 1,000,000 bytes at a stride of 2,500 give 400 rows.
            var height = parameters.Lines > 0 ? parameters.Lines : frames[0].Data.Length / Math.Max(1, stride);
            // The height is cut to the shortest frame, so a frame that ended early is never
            // indexed past its end.
            height = Math.Min(height, frames.Min(f => f.Data.Length / Math.Max(1, f.Parameters.BytesPerLine)));
            var frame = parameters.Format;
            var depth = parameters.Depth;
            if (frame == Sane.Frame.Gray) return Grey(frames[0].Data, width, height, stride, depth);
            if (frame == Sane.Frame.Rgb)
                return Colour(_ => frames[0].Data, width, height, stride, depth, 3, c => c);
            // These are planar frames, one per colour. Any frame that is neither red nor green
            // lands in the blue slot, and a repeated colour replaces the earlier one.
            var planes = new byte[3][];
            foreach (var (p, data) in frames)
                planes[p.Format switch { Sane.Frame.Red => 0, Sane.Frame.Green => 1, _ => 2 }] = data;
            // Each channel reads its own frame, one sample per pixel. A missing plane throws only
            // when that channel is first read.
            return Colour(c => planes[c] ?? throw new InvalidOperationException(
                "The scanner sent a colour without all three of its frames."), width, height, stride, depth, 1, _ => 0);
        }

        private static Lines Grey(byte[] data, int width, int height, int stride, int depth)
        {
            switch (depth)
            {
                case 1:
                    // Rows are repacked without SANE's stride padding. Width 13 gives 2 bytes a
                    // row, and the last byte's mask, 0xF8, keeps its 5 real pixels.
                    var packedWidth = (width + 7) / 8;
                    var bits = new byte[packedWidth * height];
                    for (var row = 0; row < height; row++)
                    {
                        for (var i = 0; i < packedWidth; i++)
                            bits[row * packedWidth + i] = (byte)~data[row * stride + i];
                        // the trailing pad is restored so bits read 0 again
                        if (width % 8 != 0)
                            bits[row * packedWidth + packedWidth - 1] &= (byte)(0xFF << (8 - width % 8));
                    }
                    return new(width, height, Gray: true, Depth: 1, Pixels: bits, Deep: null);
                case 8:
                    var grey = new byte[width * height];
                    for (var row = 0; row < height; row++)
                        Buffer.BlockCopy(data, row * stride, grey, row * width, width);
                    return new(width, height, Gray: true, Depth: 8, Pixels: grey, Deep: null);
                case 16:
                    var deep = new ushort[width * height];
                    for (var row = 0; row < height; row++)
                        MemoryMarshal.Cast<byte, ushort>(data.AsSpan(row * stride, width * 2))
                            .CopyTo(deep.AsSpan(row * width, width));
                    return new(width, height, Gray: true, Depth: 16, Pixels: null, Deep: deep);
                default:
                    throw new InvalidOperationException($"The scanner sent grey at {depth} bits, which is not read here.");
            }
        }

        private static Lines Colour(
            Func<int, byte[]> frame, int width, int height, int stride, int depth, int samples, Func<int, int> offset)
        {
            switch (depth)
            {
                case 1: // eight colours: one bit per channel, black where it is on
                    var bits = new byte[width * height * 3];
                    for (var row = 0; row < height; row++)
                        for (var col = 0; col < width; col++)
                            for (var channel = 0; channel < 3; channel++)
                            {
                                // The bit's index from the start of the frame: a row is stride × 8
                                // bits, and an interleaved frame holds 3 bits per pixel (samples
                                // 3, offset = channel) where a single-colour frame holds 1
                                // (samples 1, offset 0). For row 2, column 5, green, at a stride
                                // of 48 bytes: 15 + 1 + 768 = 784, which is byte 98, top bit.
                                var i = col * samples + offset(channel) + row * stride * 8;
                                // Bits are read most significant first within each byte, so the
                                // mask is 0x80 shifted by the bit's place.
                                var on = (frame(channel)[i >> 3] & (0x80 >> (i & 7))) != 0;
                                // bgr from the red/green/blue this channel is of
                                bits[(row * width + col) * 3 + 2 - channel] = on ? (byte)255 : (byte)0;
                            }
                    return new(width, height, Gray: false, Depth: 8, Pixels: bits, Deep: null);
                case 8:
                    var pixels = new byte[width * height * 3];
                    for (var channel = 0; channel < 3; channel++)
                    {
                        var plane = frame(channel);
                        var start = offset(channel);
                        for (var row = 0; row < height; row++)
                            for (var col = 0; col < width; col++)
                                pixels[(row * width + col) * 3 + 2 - channel] = plane[row * stride + col * samples + start];
                    }
                    return new(width, height, Gray: false, Depth: 8, Pixels: pixels, Deep: null);
                case 16:
                    var deep = new ushort[width * height * 3];
                    for (var channel = 0; channel < 3; channel++)
                    {
                        var plane = frame(channel);
                        var start = offset(channel);
                        for (var row = 0; row < height; row++)
                        {
                            var values = MemoryMarshal.Cast<byte, ushort>(
                                plane.AsSpan(row * stride, width * samples * 2));
                            for (var col = 0; col < width; col++)
                                deep[(row * width + col) * 3 + 2 - channel] = values[col * samples + start];
                        }
                    }
                    return new(width, height, Gray: false, Depth: 16, Pixels: null, Deep: deep);
                default:
                    throw new InvalidOperationException($"The scanner sent colour at {depth} bits, which is not read here.");
            }
        }

        /// <summary>The picture a page is kept as: TIFF keeps every depth and channel the scanner
        /// read; PNG keeps what it can.</summary>
        internal static ScannedPicture Encode(Lines lines, ScanFormat format, int dpi)
        {
            var layout = lines.Gray switch
            {
                true when lines.Depth == 1 => PixelLayout.Bilevel,
                true when lines.Depth == 8 => PixelLayout.Gray8,
                true => PixelLayout.Gray16,
                false when lines.Depth == 8 => PixelLayout.Bgr24,
                false => PixelLayout.Bgr48
            };
            using var output = new MemoryStream();
            if (format == ScanFormat.Png)
            {
                Png.Write(output, lines.Width, lines.Height, layout, lines.Pixels, lines.Deep,
                    dpiX: dpi, dpiY: dpi);
                return new ScannedPicture(output.ToArray(), ".png");
            }
            // Gray8 is compressed with PackBits and every other layout with LZW.
            var compression = layout == PixelLayout.Gray8
                ? TiffCompression.Packbits : TiffCompression.Lzw;
            Tiff.Write(output, lines.Width, lines.Height, layout, lines.Pixels,
                compression, lines.Deep, dpiX: dpi, dpiY: dpi);
            return new ScannedPicture(output.ToArray(), ".tif");
        }

        /// <summary>One page's pixels: bytes for 1- and 8-bit samples, or 16-bit samples in
        /// Deep; only one of the two is non-null.</summary>
        internal sealed record Lines(
            int Width, int Height, bool Gray, int Depth, byte[]? Pixels, ushort[]? Deep);

        /// <summary>
        /// Unconstrained options report int.MinValue and int.MaxValue.
        /// </summary>
        private static (int Low, int High) Bounds(Sane.Option option) => option.Constraint switch
        {
            Sane.Constraint.Range => (option.Range.Min, option.Range.Max),
            Sane.Constraint.WordList when option.Words.Length > 0 => (option.Words.Min(), option.Words.Max()),
            _ => (int.MinValue, int.MaxValue)
        };

        /// <summary>
        /// How far a level can be set, in the option's own numbers; null where the option is
        /// not a settable numeric range.
        /// </summary>
        internal static ScannerLevel? Level(Sane.Option? option)
            => option is { Settable: true, Constraint: Sane.Constraint.Range,
                    Type: Sane.ValueType.Int or Sane.ValueType.Fixed }
                ? new((int)Math.Ceiling(Number(option, option.Range.Min)),
                    (int)Math.Floor(Number(option, option.Range.Max)))
                : null;

        private static void SetLevel(Scanner scanner, string name, int? value)
        {
            if (value is not { } percent
                || scanner[name] is not { } option || Level(option) is null) return;
            // The value is in the option's own numbers, clamped and stepped by Held.
            scanner.Set(name, Held(option, Word(option, percent)));
        }

        /// <summary>
        /// A range is clamped and then stepped down from its low end: with 50 to 1200 and quantum
        /// 25, 140 becomes 125 and 5000 becomes 1200. A word list gives its nearest entry, and of
        /// two equally near, the first.
        /// </summary>
        private static int Held(Sane.Option option, int value) => option.Constraint switch
        {
            Sane.Constraint.Range => Quantised(option.Range.Min, option.Range.Max, option.Range.Quantum,
                Math.Clamp(value, option.Range.Min, option.Range.Max)),
            Sane.Constraint.WordList when option.Words.Length > 0 =>
                option.Words.MinBy(w => Math.Abs((long)w - value)),
            _ => value
        };

        /// <summary>A clamped value brought down to the range's step, counted from its low end.</summary>
        private static int Quantised(int min, int max, int quantum, int value)
            => quantum <= 0 ? value : min + (int)(((long)value - min) / quantum * quantum);

        /// <summary>
        /// A range of 50 to 1200 with quantum 25 allows 300, since 250 is 10 steps, but not 240,
        /// since 190 is not a whole number of steps.
        /// </summary>
        internal static bool Allows(Sane.Option option, double value) => Word(option, value) is var word
            && option.Constraint switch
            {
                Sane.Constraint.Range => word >= option.Range.Min && word <= option.Range.Max
                    && (option.Range.Quantum <= 0 || ((long)word - option.Range.Min) % option.Range.Quantum == 0),
                Sane.Constraint.WordList => option.Words.Contains(word),
                _ => true
            };

        /// <summary>
        /// Fixed values go through SANE's fixed-point word; integers are rounded.
        /// </summary>
        private static int Word(Sane.Option option, double value) => option.Type == Sane.ValueType.Fixed
            ? Sane.ToFixed(value) : (int)Math.Round(value);

        private static double Number(Sane.Option option, int word) => option.Type == Sane.ValueType.Fixed
            ? Sane.FromFixed(word) : word;

        /// <summary>An edge's word back in mms.</summary>
        private static double Millimetres(Scanner scanner, Sane.Option option, int word)
        {
            var value = Number(option, word);
            if (option.Unit != Sane.Unit.Pixel) return value;
            // pixels are the reader's own running dpi; its "resolution" option knows it
            var dpi = scanner["resolution"] is { } resolution
                ? Number(resolution, Sane.GetWord(scanner.Handle, resolution)) : 0;
            // For example, 2550 pixels at 300 dpi is 215.9 mm. Without a readable resolution, the
            // length is 0.
            return dpi > 0 ? value * 25.4 / dpi : 0;
        }

        /// <summary>
        /// 210 mm at 300 dpi is about 2480.3 pixels, which Word rounds to 2480.
        /// </summary>
        private static double FromMillimetres(Sane.Option option, double mm, int dpi)
            => option.Unit == Sane.Unit.Pixel ? mm / 25.4 * dpi : mm;

        /// <summary> Mode names, as scanners spell them: colour ones contain "color", "colour"
        /// or "rgb" (halftone and dither renderings left out), grey ones "gray" or "grey", and
        /// black-and-white ones "lineart", "binary" or "black".</summary>
        private sealed record Modes(string? Colour, string? Grey, string? BlackWhite)
        {
            public static Modes Of(Scanner scanner)
            {
                if (scanner["mode"] is not { Constraint: Sane.Constraint.StringList } mode)
                    return new(null, null, null);
                // Black and white is picked first, so that neither grey nor colour takes its name.
                var black = mode.Strings.FirstOrDefault(m =>
                    Has(m, "lineart", "binary", "black"));
                return new(
                    Colour: mode.Strings.FirstOrDefault(m => m != black && !Has(m, "halftone", "dither")
                        && Has(m, "color", "colour", "rgb")),
                    Grey: mode.Strings.FirstOrDefault(m => m != black && Has(m, "gray", "grey")),
                    BlackWhite: black);
            }

            internal static bool Has(string name, params string[] words)
                => words.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A scanner's input sources. SANE has no trait for these: a feeder is "Automatic Document
        /// Feeder", a flatbed "Flatbed", some drivers say "ADF Front" and "Platen", some "Normal".
        /// Duplex is a source (or a mode on the feeder's own "adf-mode" list) whose name says it.
        /// </summary>
        private sealed record Sources(
            string? Flatbed, string? Feeder, string? DuplexSource, string? DuplexMode)
        {
            public bool Duplex => DuplexSource is not null || DuplexMode is not null;

            public static Sources Of(Scanner scanner)
            {
                // With no source list, the device is taken as having only a bed, and the empty
                // name makes Choose set nothing.
                if (scanner["source"] is not { Constraint: Sane.Constraint.StringList } source)
                    return new(string.Empty, null, null, null);
                // The duplex source is found first so the plain feeder cannot take its name;
                // sources naming a back side are left out too.
                var duplex = source.Strings.FirstOrDefault(s => Has(s, "duplex"));
                var sheetFeeder = source.Strings.FirstOrDefault(s =>
                    s != duplex && !Has(s, "back") && Has(s, "adf", "feeder", "document"));
                var flatbed = source.Strings.FirstOrDefault(s => Has(s, "flatbed", "platen", "glass", "normal"));
                // With neither a named flatbed nor a feeder, the first source that is not a film
                // unit is taken as the bed.
                flatbed ??= sheetFeeder is null && duplex is null
                    ? source.Strings.FirstOrDefault(s =>
                        !Has(s, "film", "transparen", "slide", "negative", "tpu", "tma")) ?? string.Empty
                    : null;
                var adfMode = (string?)null;
                if (sheetFeeder is not null && duplex is null)
                {
                    // The feeder is selected first because inactive options read as missing, and
                    // adf-mode may be active only under it. The source is left switched.
                    scanner.SetText("source", sheetFeeder);
                    if (scanner["adf-mode"] is { Constraint: Sane.Constraint.StringList } adf)
                        adfMode = adf.Strings.FirstOrDefault(s => Has(s, "duplex"));
                }

                // When the duplex source is the only feeder source, it is used for single-sided
                // feeds too.
                return new(flatbed, sheetFeeder ?? duplex, duplex, adfMode);
            }

            /// <summary>Switches to the named source, turning duplex on where asked.</summary>
            public void Choose(Scanner scanner, string name, bool duplex)
            {
                if (name.Length == 0) return;
                // Duplex uses the duplex source where there is one; otherwise it uses the plain
                // source together with the adf-mode below.
                scanner.SetText("source", duplex ? DuplexSource ?? name : name);
                if (scanner["adf-mode"] is { Constraint: Sane.Constraint.StringList } adf)
                {
                    // Single-sided picks a simplex mode where one is listed; with no match,
                    // adf-mode is left as it stands.
                    var mode = duplex ? DuplexMode : adf.Strings.FirstOrDefault(s =>
                        s.Contains("simplex", StringComparison.OrdinalIgnoreCase));
                    if (mode is not null) scanner.SetText("adf-mode", mode);
                }
            }

            internal static bool Has(string name, params string[] words)
                => words.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A SANE device held open, with its options read once. Disposing closes it; options
        /// are re-read after every change, since setting one can change what the others offer.
        /// </summary>
        private sealed class Scanner : IDisposable
        {
            private Dictionary<string, Sane.Option> _options;

            public Scanner(string id)
            {
                Handle = Sane.Open(id);
                _options = Sane.Options(Handle);
            }

            public nint Handle { get; }
            public Sane.Option? this[string name]
                => _options.GetValueOrDefault(name) is { Active: true } option ? option : null;

            public void Set(string name, int value)
            {
                // A value already in place is not written, which also saves re-reading the
                // options.
                if (this[name] is not { Settable: true } option || Sane.GetWord(Handle, option) == value) return;
                Sane.SetWord(Handle, option, value);
                _options = Sane.Options(Handle);
            }

            public void SetText(string name, string value)
            {
                if (this[name] is not { Settable: true } option) return;
                Sane.SetString(Handle, option, value);
                _options = Sane.Options(Handle);
            }

            public void Dispose() => Sane.Close(Handle);
        }
    }
}
