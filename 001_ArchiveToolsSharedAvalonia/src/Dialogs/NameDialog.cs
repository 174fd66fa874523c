/*
 * Asks for one name in a modal window and returns it trimmed, or null when the person backs out.
 * The constructor fills the box with the given name. Every text change re-runs Update, so the
 * confirm button is enabled only for non-blank text. Confirm stores the trimmed text in _answer
 * before closing. AskAsync shows the dialog over a visible owner, or else as a plain window
 * awaited through its Closed event, and then reads _answer. Make and the internal properties give
 * access to the dialog without showing it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ArchiveTools.Shared.Views;

namespace ArchiveTools.Shared.Dialogs;

/// <summary>Asks for a single name — save a file under another name, name a new collection.</summary>
public sealed class NameDialog : Window
{
    private readonly TextBox _name;
    private readonly Button _confirm;
    /// <summary>
    /// Stays null unless Confirm runs, so closing by Cancel, Escape or the window frame returns
    /// null.
    /// </summary>
    private string? _answer;

    private NameDialog(string title, string heading, string name, string confirm)
    {
        Title = title;
        Width = 444;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var heading_ = new TextBlock { Text = heading, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        heading_.Classes.Add("pageHeader");

        var label = new TextBlock { Text = "Name" };
        label.Classes.Add("fieldLabel");

        _name = new TextBox { Text = name, Margin = new Thickness(0, 0, 0, 18) };

        _confirm = new Button { Content = confirm, MinWidth = 88, IsDefault = true };
        _confirm.Classes.Add("primary");
        _confirm.Click += delegate { Confirm(); };

        var cancel = new Button { Content = "Cancel", MinWidth = 88, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        cancel.Classes.Add("secondary");
        cancel.Click += delegate { Close(); };

        _name.TextChanged += delegate { Update(); };

        Content = new Border
        {
            Padding = new Thickness(20),
            Child = new StackPanel
            {
                Children =
                {
                    heading_,
                    label,
                    _name,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { _confirm, cancel } }
                }
            }
        };

        // Selecting all of the prefilled text lets the first keystroke replace it.
        Opened += delegate { _name.Focus(); _name.SelectAll(); };
        // Sets the button state at the start, so an empty or all-space starting name opens with
        // confirm disabled.
        Update();
    }

    /// <summary>The name the person confirmed, or <c>null</c> when cancelled.</summary>
    public static async Task<string?> AskAsync(Window? owner, string title, string heading, string name, string confirm)
    {
        var dialog = Make(title, heading, name, confirm);

        // Off-screen windows are never shown, so the dialog would never close and the awaiting code would hang.
        owner ??= Themed.MainWindow;
        if (owner is { IsVisible: true } && !ReferenceEquals(owner, dialog))
            await dialog.ShowDialog(owner);
        // Tests and screenshots drive windows that are shown but unowned, so ShowDialog would reject them.
        else
        {
            var closed = new TaskCompletionSource();
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Closed += delegate { closed.TrySetResult(); };
            dialog.Show();
            await closed.Task;
        }
        return dialog._answer;
    }

    internal static NameDialog Make(string title, string heading, string name, string confirm)
        => new(title, heading, name, confirm);

    internal string? Answer => _answer;
    internal TextBox NameBox => _name;
    internal Button ConfirmButton => _confirm;

    private void Update() => _confirm.IsEnabled = (_name.Text ?? "").Trim().Length > 0;

    private void Confirm()
    {
        var name = (_name.Text ?? "").Trim();
        // Whitespace-only text leaves the dialog open with no answer. Otherwise, for example, "
        // Notes " becomes "Notes".
        if (name.Length == 0) return;
        _answer = name;
        Close();
    }
}
