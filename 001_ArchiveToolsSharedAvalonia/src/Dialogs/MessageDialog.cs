using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ArchiveTools.Shared.Views;

namespace ArchiveTools.Shared.Dialogs;

/// <summary>A heading, one or two sentences and a row of buttons. Pass an alternative answer for a
/// Save-Discard-Cancel style question. Danger styles the confirm button as destructive and makes Cancel the
/// default, such as for a delete.</summary>
public sealed class MessageDialog : Window
{
    private readonly TextBlock _message;
    private readonly ScrollViewer _notes;
    private readonly TextBlock _footer;
    private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Starts as Cancel so that closing the window without pressing a button, for example from its
    /// title bar, answers Cancel.
    /// </summary>
    private Answer _answer = Answer.Cancel;

    private MessageDialog(string title, string heading, string message)
    {
        Title = title;
        Width = 444;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var heading_ = new TextBlock { Text = heading, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        heading_.Classes.Add("pageHeader");

        _message = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 18),
            IsVisible = message.Length > 0
        }.Use(TextBlock.ForegroundProperty, "MutedTextBrush");

        _notes = new ScrollViewer { IsVisible = false, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false, Margin = new Thickness(0, 0, 0, 12) };

        _footer = new TextBlock { IsVisible = false, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) }
            .Use(TextBlock.ForegroundProperty, "MutedTextBrush");

        Content = new Border
        {
            Padding = new Thickness(20),
            Child = new StackPanel
            {
                Children =
                {
                    heading_,
                    _message,
                    _notes,
                    _footer,
                    _buttons
                }
            }
        };
    }

    /// <summary>A notice with a single OK button. Resolves when the window closes.</summary>
    public static Task ShowAsync(Window? owner, string title, string heading, string message = "")
        => AskAsync(owner, title, heading, message, confirm: "OK", cancel: null);

    /// <summary>A question with up to three answers, the default first and the destructive last. Pass
    /// <paramref name="cancel"/> as <c>null</c> when Escape should mean the default; pass <paramref name="alternative"/>
    /// for the middle answer of a Save-Discard-Cancel style question.</summary>
    public static async Task<Answer> AskAsync(Window? owner, string title, string heading, string message,
        string confirm, string? alternative = null, string? cancel = "Cancel", bool danger = false,
        string? notes = null, string? footer = null)
    {
        var dialog = Make(title, heading, message, confirm, alternative, cancel, danger, notes, footer);

        // Off-screen windows are never shown, so the dialog would never close and the awaiting code would hang.
        owner ??= Themed.MainWindow;
        // A window cannot own itself, so a dialog that is the main window is shown unowned.
        if (owner is { IsVisible: true } && !ReferenceEquals(owner, dialog))
            await dialog.ShowDialog(owner);
        // Tests and screenshots drive windows that are shown but unowned, so ShowDialog would reject them.
        else
        {
            // Show returns at once, so the answer is awaited through the Closed event.
            var closed = new TaskCompletionSource();
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Closed += delegate { closed.TrySetResult(); };
            dialog.Show();
            await closed.Task;
        }
        return dialog._answer;
    }

    internal static MessageDialog Make(string title, string heading, string message,
        string confirm, string? alternative = null, string? cancel = "Cancel", bool danger = false,
        string? notes = null, string? footer = null)
    {
        var dialog = new MessageDialog(title, heading, message);
        dialog.SetNotes(notes, footer);
        // With danger, confirm stays the default only when there is no Cancel button to take that
        // role. Escape confirms only in a notice that has neither Cancel nor an alternative. With
        // an alternative but no Cancel, no button answers Escape.
        dialog.AddButton(confirm, Answer.Confirm, danger ? "danger" : "primary", isDefault: !danger || cancel is null,
            isCancel: cancel is null && alternative is null);
        if (alternative is not null)
            dialog.AddButton(alternative, Answer.Alternative, look: "secondary", isDefault: false, isCancel: false);
        if (cancel is not null)
            dialog.AddButton(cancel, Answer.Cancel, look: "secondary", isDefault: danger, isCancel: true);
        return dialog;
    }

    internal Answer Chosen => _answer;
    internal string Message => _message.Text ?? "";
    /// <summary>
    /// The buttons in the order they were added: confirm, then any alternative, then any cancel.
    /// </summary>
    internal IReadOnlyList<Button> Buttons => [.. _buttons.Children.OfType<Button>()];

    // Notes are shown as markdown in a scrolling area, the footer as plain text below them.
    private void SetNotes(string? notes, string? footer)
    {
        var shown_notes = !string.IsNullOrWhiteSpace(notes);
        var shown_footer = !string.IsNullOrWhiteSpace(footer);
        if (shown_notes)
        {
            _notes.Content = MarkdownBlock.Build(notes!);
            _notes.IsVisible = true;
        }
        if (shown_footer)
        {
            _footer.Text = footer;
            _footer.IsVisible = true;
        }
        // The message's bottom margin shrinks to 12 when notes or a footer follow it. The notes
        // take the 18 only when they are the last block before the buttons.
        if (shown_notes || shown_footer)
            _message.Margin = new Thickness(0, 0, 0, 12);
        if (shown_notes && !shown_footer)
            _notes.Margin = new Thickness(0, 0, 0, 18);
    }

    private void AddButton(string label, Answer answer, string look, bool isDefault, bool isCancel)
    {
        var button = new Button
        {
            Content = label,
            IsDefault = isDefault,
            IsCancel = isCancel,
            MinWidth = 88,
            Margin = new Thickness(_buttons.Children.Count == 0 ? 0 : 8, 0, 0, 0)
        };
        button.Classes.Add(look);
        button.Click += delegate { _answer = answer; Close(); };
        _buttons.Children.Add(button);

        // Focus must be applied while the window is open; a dialog does not take keyboard focus on its own.
        if (isDefault)
            Opened += delegate { button.Focus(); };
    }
}

/// <summary>The answer a dialog gives: its confirming button, its alternative, or cancel.</summary>
public enum Answer
{
    Confirm,
    Alternative,
    Cancel,
}
