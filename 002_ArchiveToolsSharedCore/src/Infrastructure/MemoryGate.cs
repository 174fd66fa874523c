using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Infrastructure;

/// <summary>Holds picture reads back so that those running at once stay within this machine's memory; one read always goes.</summary>
public sealed class MemoryGate
{
    /// <summary>
    /// The shared gate lets in one read a core and is built on first use.
    /// </summary>
    private static readonly Lazy<MemoryGate> Machine = new(() => ForThisMachine(0, false));

    private readonly long _budget;
    private readonly int _most;
    private readonly object _lock = new();
    private long _used;
    private int _inside;
    private TaskCompletionSource _left = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private MemoryGate(long budget, int most)
    {
        _budget = budget;
        _most = most;
    }

    /// <summary>A gate for half of the memory this machine has free, with at most <paramref name="maxConcurrent"/> inside
    /// (or one a core); <paramref name="shared"/> gives the one gate every shared caller passes through.</summary>
    public static MemoryGate ForThisMachine(int maxConcurrent = 0, bool shared = true)
        => shared ? Machine.Value
            : new(Math.Max(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 2, 1L << 28),
                maxConcurrent > 0 ? maxConcurrent : Environment.ProcessorCount);

    /// <summary>About what reading a picture takes: four bytes a pixel, or its file's size where the header cannot be read.</summary>
    public static long CostOf(string path)
    {
        try
        {
            var header = PictureFile.Header(path);
            return Math.Max(4L * header.Width * header.Height, 1);
        }
        catch (Exception)
        {
            // A file that does not exist costs 1.
            return File.Exists(path) ? Math.Max(new FileInfo(path).Length, 1) : 1;
        }
    }

    /// <summary>Waits until the cost fits beside what is inside; the pass given lets it out again.</summary>
    public async Task<IDisposable> EnterAsync(long cost, CancellationToken token)
    {
        while (true)
        {
            Task left;
            lock (_lock)
            {
                // An empty gate always admits, even a cost over the budget, so one read always
                // goes.
                if (_inside == 0 || _inside < _most && _used + cost <= _budget)
                {
                    _inside++;
                    _used += cost;
                    return new Pass(this, cost);
                }
                // The task is taken under the lock; every Leave completes it and swaps in a new
                // one, so all waiters wake and try again.
                left = _left.Task;
            }
            // Cancelling throws here while nothing is held, so no Leave is owed.
            await left.WaitAsync(token);
        }
    }

    private void Leave(long cost)
    {
        TaskCompletionSource left;
        lock (_lock)
        {
            _inside--;
            _used -= cost;
            left = _left;
            _left = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        // Completed outside the lock; continuations run asynchronously and do not run inside
        // Leave.
        left.SetResult();
    }

    private sealed class Pass(MemoryGate gate, long cost) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            // Disposing a pass twice lets it out once.
            if (Interlocked.Exchange(ref _done, 1) == 0) gate.Leave(cost);
        }
    }
}
