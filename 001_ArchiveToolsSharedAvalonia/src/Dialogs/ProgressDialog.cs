using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ArchiveTools.Shared.Views;

namespace ArchiveTools.Shared.Dialogs;

/// <summary>A small status + progress-bar window for a long archive operation, run with
/// <see cref="RunAsync"/>. Pass a work function that takes an <see cref="IProgress{T}"/> for the status text.
/// The work starts when the window opens; a Cancel button flips the cancellation token.</summary>
public sealed class ProgressDialog : Window
{
    private readonly Window _owner;
    private readonly Func<IProgress<ProgressReport>, CancellationToken, Task> _work;
    private readonly CancellationTokenSource _cts;
    private readonly TextBlock _status;
    private readonly ProgressBar _bar;
    private readonly Button _cancel;
    private bool _running;

    private ProgressDialog(Window owner, string caption, bool determinate,
        Func<IProgress<ProgressReport>, CancellationToken, Task> work)
    {
        _cts = new CancellationTokenSource();
        _owner = owner;
        _work = work;

        Title = caption;
        Width = 444;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var heading = new TextBlock { Text = caption, Margin = new Thickness(0, 0, 0, 12) };
        heading.Classes.Add("pageHeader");

        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) }
            .Use(TextBlock.ForegroundProperty, "MutedTextBrush");

        _bar = new ProgressBar { Height = 6, MinHeight = 6, Minimum = 0, Maximum = 100, IsIndeterminate = !determinate };

        _cancel = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        _cancel.Classes.Add("secondary");
        _cancel.Click += delegate { Cancel(); };

        var stack = new StackPanel();
        stack.Children.Add(heading);
        stack.Children.Add(_status);
        stack.Children.Add(_bar);
        stack.Children.Add(_cancel);
        Content = new Border { Padding = new Thickness(20), Child = stack };

        Opened += OnOpened;
        Closing += OnClosing;
    }

    /// <summary>After RunAsync: the exception that ended the work, if any.</summary>
    public Exception? Error { get; private set; }
    /// <summary>True when the person stopped the work with Cancel.</summary>
    public bool WasCancelled { get; private set; }

    /// <summary>Creates the dialog with a marquee (indeterminate) bar and no status text.</summary>
    public static ProgressDialog Indeterminate(Window owner, string caption, Func<CancellationToken, Task> work)
        => new(owner, caption, determinate: false, (_, ct) => work(ct));

    /// <summary>Creates the dialog with an indeterminate bar and a live status line the work reports through.</summary>
    public static ProgressDialog WithStatus(Window owner, string caption, Func<IProgress<ProgressReport>, CancellationToken, Task> work)
        => new(owner, caption, determinate: false, work);

    /// <summary>Creates the dialog with a 0–100 progress bar and a live status line the work reports through.</summary>
    public static ProgressDialog Determinate(Window owner, string caption, Func<IProgress<ProgressReport>, CancellationToken, Task> work)
        => new(owner, caption, determinate: true, work);

    /// <summary>Runs the dialog modally and returns when the work finishes, is cancelled, or fails. True when the work completed.</summary>
    public async Task<bool> RunAsync()
    {
        // The bool passed to Close is ignored; the outcome is read back from Error and
        // WasCancelled.
        await ShowDialog(_owner);
        return Error is null && !WasCancelled;
    }

    /// <summary>
    /// This is an async void event handler, and every exception from the work is caught below, so
    /// none escapes.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        // Set before the work starts so that any close request while it runs is turned into a
        // cancellation by OnClosing.
        _running = true;
        // Progress<T> captures the UI thread's synchronization context here, so Report runs on the
        // UI thread even when the work reports from a background thread.
        var progress = new Progress<ProgressReport>(Report);
        try
        {
            await _work(progress, _cts.Token);
        }
        catch (OperationCanceledException) { WasCancelled = true; }
        catch (Exception error) { Error = error; }
        finally
        {
            // Cleared before Close so OnClosing lets this close through and disposes the token
            // source.
            _running = false;
            // `Close(result)` resumes the awaiting `ShowDialog` continuation (its result), closing the modal dialog.
            Close(Error is null && !WasCancelled);
        }
    }

    private void Report(ProgressReport report)
    {
        if (report.Status is not null) _status.Text = report.Status;
        if (report.Percent is { } percent)
        {
            // The first percentage turns a marquee bar into a determinate one, so WithStatus work
            // can switch to a real bar.
            _bar.IsIndeterminate = false;
            // Out-of-range values are pinned, e.g. 130 shows as 100 and -5 as 0.
            _bar.Value = Math.Clamp(percent, 0, 100);
        }
    }

    private void Cancel()
    {
        _cancel.IsEnabled = false;
        _status.Text = "Cancelling…";
        // This only signals the token, and the work must observe it. WasCancelled becomes true
        // only if the work then throws OperationCanceledException.
        _cts.Cancel();
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // While the work runs, a close request cancels it instead; the window closes once the work has finished.
        if (_running) { e.Cancel = true; _cts.Cancel(); return; }
        _cts.Dispose();
    }
}

/// <summary>Progress reported by a <see cref="ProgressDialog"/> work function: a status line and a 0–100 percentage.
/// Either may be null to leave the current display unchanged.</summary>
public readonly record struct ProgressReport(string? Status, double? Percent);
