using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using Avalonia.Media.Imaging;

namespace ScanApp.Infrastructure
{
    /// <summary>
    /// One picture of the album, for the thumbnail view.
    /// </summary>
    public sealed class AlbumPicture : INotifyPropertyChanged
    {
        private string path;
        private int turn;        // quarter-turns: how far this picture is from its file
        private bool deleted;
        private bool selected;
        private Bitmap? thumbnail;
        private bool unreadable;
        private double cell;

        public AlbumPicture(string path)
        {
            this.path = path;
            // Default cell size until the view sets Cell.
            cell = 180;
        }

        public string Path => path;
        public string Name => System.IO.Path.GetFileName(Path);

        /// <summary>
        /// How far this picture is from what was downloaded, in quarter-turns (0 to 3).
        ///
        /// A stored number rather than a count of turns made: turning back to the
        /// same place comes back to 0, where a count would be 8 and read as a
        /// change in whether the picture is unchanged.
        /// </summary>
        public int Turn
        {
            get => turn;
            set
            {
                // Wraps any integer into 0 to 3: -1 becomes 3, and 5 becomes 1.
                var v = ((value % 4) + 4) % 4;       // turning 1 back is 3 forwards, not minus 1
                if (turn == v)
                    return;
                turn = v;
                Changed();
                Changed(nameof(Angle));         // what the thumbnail and the viewer paint
                Changed(nameof(Label));
            }
        }

        /// <summary>The picture's angle: what to paint it at.</summary>
        public double Angle => Turn * 90;

        public bool Deleted
        {
            get => deleted;
            set
            {
                if (deleted == value)
                    return;
                deleted = value;
                Changed();
                Changed(nameof(Label));
            }
        }

        /// <summary>True when this picture differs from what was downloaded: turned or deleted.</summary>
        public bool IsChanged => Turn != 0 || Deleted;

        /// <summary>
        /// The picture's name, with a mark when it differs from what was
        /// downloaded.
        /// </summary>
        public string Label => IsChanged ? Name + " *" : Name;

        /// <summary>
        /// Whether the picture is picked: what a command acts on, as distinct
        /// from the one the pointer entered last.
        /// </summary>
        public bool Selected
        {
            get => selected;
            set
            {
                if (selected == value)
                    return;
                selected = value;
                Changed();
            }
        }

        public Bitmap? Thumbnail
        {
            get => thumbnail;
            set
            {
                if (ReferenceEquals(thumbnail, value))
                    return;
                thumbnail = value;
                Changed();
            }
        }

        public bool Unreadable
        {
            get => unreadable;
            set
            {
                if (unreadable == value)
                    return;
                unreadable = value;
                Changed();
            }
        }

        /// <summary>The cell's size: the view grows it, the image fits it.</summary>
        public double Cell
        {
            get => cell;
            set
            {
                if (cell == value)
                    return;
                cell = value;
                Changed();
            }
        }

        /// <summary>True while a thumbnail has been requested, so scrolling does not ask twice.</summary>
        public bool Shown { get; set; }

        /// <summary>True while a thumbnail is being made, so one is made once.</summary>
        public bool Queued { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Changed([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// What is in the album folder and which of it is picked.
    ///
    /// The album sorts the names as the system does, which keeps numbered files
    /// in their order and stays orderly for any mixed in besides.
    /// </summary>
    public sealed class Album
    {
        /// <summary>
        /// The kinds of file the album shows; every other file in the folder, and
        /// any hidden one, is left out.
        /// </summary>
        public static readonly IReadOnlyList<string> Extensions = [".tif", ".tiff", ".png", ".jpg", ".jpeg"];

        /// <summary>
        /// Each entry is the picture, the quarter-turns its save applied, and whether it was sent.
        /// Save adds to it and Took drains it, both under the lock.
        /// </summary>
        private readonly List<(AlbumPicture, int, bool)> _done = new();

        public Album(string folder)
        {
            Folder = folder;
            // A missing folder gives an empty album.
            var names = Directory.Exists(folder) ? Directory.EnumerateFiles(folder) : [];
            // Extensions are compared in lower case, so ".JPG" is shown too.
            Pictures = new ObservableCollection<AlbumPicture>(
                names.Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())
                && (File.GetAttributes(f) & FileAttributes.Hidden) == 0)
                    .OrderBy(Path.GetFileName, NaturalComparer.Instance)
                    .Select(f => new AlbumPicture(f)));
        }

        public string Folder { get; }
        public ObservableCollection<AlbumPicture> Pictures { get; }

        public IEnumerable<AlbumPicture> Selected => Pictures.Where(p => p.Selected);
        public int SelectedCount => Pictures.Count(p => p.Selected);
        /// <summary>
        /// A picture both turned and deleted counts only as deleted, matching Save, which sends it
        /// without turning it.
        /// </summary>
        public int TurnedCount => Pictures.Count(p => p.Turn != 0 && !p.Deleted);
        public int DeletedCount => Pictures.Count(p => p.Deleted);
        public bool HasChanges => Pictures.Any(p => p.IsChanged);

        /// <summary>Where a shift-click began; -1 until the first click.</summary>
        public int Anchor { get; private set; } = -1;

        /// <summary>Where the pointer last was; -1 until it enters one.</summary>
        public int Current { get; private set; } = -1;

        /// <summary>
        /// The pointer entered the picture at this index: it becomes what Current
        /// and Anchor follow, and what a shift-click reaches to.
        /// </summary>
        public void MoveTo(int index, bool ctrl, bool shift)
        {
            if (Pictures.Count == 0)
                return;
            // An index past either end is taken as the nearest picture.
            index = Math.Clamp(index, 0, Pictures.Count - 1);
            if (shift)
            {
                // The first shift move with no anchor starts from where the pointer was, or from
                // this picture.
                if (Anchor < 0)
                    Anchor = Current < 0 ? index : Current;
                SelectRange(Anchor, index, ctrl);
            }
            else if (!ctrl)
            {
                SelectOnly(index);
                Anchor = index;
            }
            Current = index;
        }

        /// <summary>
        /// Space: the picture under the pointer gains or loses its pick, and
        /// becomes the anchor a shift-click reaches from.
        /// </summary>
        public void ToggleCurrent()
        {
            if (Current < 0 || Current >= Pictures.Count)
                return;
            Pictures[Current].Selected = !Pictures[Current].Selected;
            Anchor = Current;
        }

        /// <summary>
        /// Picks the picture at the index, the way a file manager picks a file:
        /// a plain click picks it alone; ctrl adds or removes it; shift picks the
        /// run from where the last pick began to it (keeping the picks outside the
        /// run when ctrl is held too).
        /// </summary>
        public void Click(int index, bool ctrl, bool shift)
        {
            if (index < 0 || index >= Pictures.Count)
                return;
            // Without an anchor, shift acts as a ctrl or a plain click would.
            if (shift && Anchor >= 0)
                SelectRange(Anchor, index, ctrl);
            else if (ctrl)
            {
                Pictures[index].Selected = !Pictures[index].Selected;
                Anchor = index;
            }
            else
            {
                SelectOnly(index);
                Anchor = index;
            }
            Current = index;
        }

        public void SelectAll() { foreach (var p in Pictures) p.Selected = true; }
        public void SelectNone() { foreach (var p in Pictures) p.Selected = false; }

        private void SelectOnly(int index)
        {
            for (var i = 0; i < Pictures.Count; i++)
                Pictures[i].Selected = i == index;
        }

        private void SelectRange(int from, int to, bool keep)
        {
            // The run is the same whichever end the anchor is at.
            var (lo, hi) = from <= to ? (from, to) : (to, from);
            for (var i = 0; i < Pictures.Count; i++)
            {
                if (i >= lo && i <= hi)
                    Pictures[i].Selected = true;
                else if (!keep)
                    Pictures[i].Selected = false;
            }
        }

        public record Saved(int Turned, int Sent, IReadOnlyList<(AlbumPicture Picture, string Why)> Failed,
            IReadOnlyList<(AlbumPicture Picture, string Note)> Trimmed);

        /// <summary>
        /// Turns the selected pictures by quarter-turns, which are all the lossless
        /// turn allows; the returned list is what was refused, with why.
        /// </summary>
        /// <param name="refusal">
        /// What refuses a picture (<see cref="LosslessTurn.Refusal"/> by default).
        /// </param>
        public IReadOnlyList<(AlbumPicture Picture, string Why)> Turn(int quarters, Func<string, string?>? refusal = null)
        {
            refusal ??= LosslessTurn.Refusal;
            var refused = new List<(AlbumPicture, string)>();
            // Refused pictures keep their turn. The others add quarters, which the Turn setter
            // wraps.
            foreach (var p in Selected.ToList())
            {
                if (refusal(p.Path) is { } why)
                    refused.Add((p, why));
                else
                    p.Turn += quarters;
            }
            return refused;
        }

        /// <summary>
        /// Saves what is pending, one picture at a time: each turn through <paramref name="turnFile"/> (a lossless turn
        /// by default), each deleted picture through <paramref name="sendFile"/> (to the trash by default). Each one done is
        /// kept for <see cref="Took"/>; a stop at the token leaves the rest as they were.
        /// </summary>
        public Saved Save(IProgress<(int Index, int Count, string File)> progress, CancellationToken token,
            Func<string, int, string?>? turnFile = null, Action<string>? sendFile = null)
        {
            turnFile ??= LosslessTurn.Turn;
            sendFile ??= ArchiveTools.Shared.Infrastructure.RecycleBin.Send;
            // A snapshot: changes made during the save are not part of it.
            var pending = Pictures.Where(p => p.IsChanged).ToList();
            int turned = 0, sent = 0;
            var failed = new List<(AlbumPicture, string)>();
            var trimmed = new List<(AlbumPicture, string)>();
            for (var i = 0; i < pending.Count; i++)
            {
                // Checked only between pictures, so the one in progress finishes. A cancellation
                // is not caught below and ends the save.
                token.ThrowIfCancellationRequested();
                var p = pending[i];
                progress.Report((i, pending.Count, p.Name));
                try
                {
                    if (p.Deleted)
                    {
                        sendFile(p.Path);
                        // Recorded only after the call returns, so a failed picture keeps its
                        // pending change.
                        lock (_done) _done.Add((p, 0, true));
                        sent++;
                    }
                    else
                    {
                        // Captured so Took subtracts exactly this. If a picture saved at 1 is
                        // turned once more meanwhile, Took leaves it at 1.
                        var quarters = p.Turn;
                        var note = turnFile(p.Path, quarters);
                        lock (_done) _done.Add((p, quarters, false));
                        turned++;
                        // A note does not fail the picture: it still counts as turned and is
                        // listed in Trimmed.
                        if (note is not null) trimmed.Add((p, note));
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    failed.Add((p, e.Message));
                }
            }
            // The final report has Index equal to Count and an empty file name.
            progress.Report((pending.Count, pending.Count, ""));
            return new Saved(turned, sent, failed, trimmed);
        }

        public void Delete()
        {
            foreach (var p in Selected)
                p.Deleted = true;
        }

        /// <summary>Back to what was downloaded: un-turned, un-deleted.</summary>
        public void Reset()
        {
            foreach (var p in Selected)
            {
                p.Turn = 0;
                p.Deleted = false;
            }
        }

        /// <summary>
        /// The pictures the saves since the last call handled and kept: the turn
        /// each was saved with is taken off what is still pending, and the deleted
        /// ones leave the album.
        /// </summary>
        public IReadOnlyList<AlbumPicture> Took()
        {
            List<(AlbumPicture, int, bool)> taken;
            lock (_done)
            {
                // Copied and cleared under the lock, then handled outside it.
                taken = _done.ToList();
                _done.Clear();
            }
            var left = new List<AlbumPicture>();
            foreach (var (p, turned, deleted) in taken)
            {
                if (deleted)
                    Remove(p);
                else
                {
                    // The Turn setter wraps the result: saved at 3 and now at 0 gives -3, which
                    // becomes 1.
                    p.Turn -= turned;
                    left.Add(p);
                }
            }
            return left;
        }

        /// <summary>
        /// Puts a picture in the state its own save finished at, whatever the
        /// rest of a stopped save left undone: sent leaves the album, not sent
        /// goes back to what was downloaded.
        /// </summary>
        public void SavedAlone(AlbumPicture picture, bool sent)
        {
            if (sent)
            {
                Remove(picture);
                return;
            }
            picture.Deleted = false;
            picture.Turn = 0;
        }

        private void Remove(AlbumPicture picture)
        {
            var i = Pictures.IndexOf(picture);
            if (i < 0)
                return;
            Pictures.RemoveAt(i);
            // Keeps Current and Anchor on the same picture after the indices above i shift down.
            if (Current > i)
                Current--;
            if (Anchor > i)
                Anchor--;
            // Keeps them in range when the last picture was removed.
            Current = Math.Min(Current, Pictures.Count - 1);   // -1 when the last one went
            Anchor = Math.Min(Anchor, Pictures.Count - 1);
        }

        public string Status()
        {
            var n = Pictures.Count;
            var s = n == 1 ? "1 picture." : $"{n} pictures.";
            if (SelectedCount > 0)
                s += $" {SelectedCount} selected.";
            if (HasChanges)
                s += " " + NotSaved();
            return s;
        }

        /// <summary>
        /// What would not be saved, by kind and counted; empty when nothing would
        /// not. Shared by the status line and the close warning, so they cannot
        /// disagree about what is pending.
        /// </summary>
        public string NotSaved()
        {
            var parts = new List<string>();
            if (TurnedCount > 0)
                parts.Add($"{TurnedCount} turned");
            if (DeletedCount > 0)
                parts.Add($"{DeletedCount} deleted");
            return parts.Count == 0 ? "" : "Not saved: " + string.Join(", ", parts) + ".";
        }
    }
}
