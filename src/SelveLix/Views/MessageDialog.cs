/*
 * Shows a message box built in code. The button choice becomes a list of answer and label pairs,
 * and each pair becomes a button that stores its answer and closes the window. ShowAsync then
 * waits for the window to close and returns the stored answer. With an owner it waits through
 * ShowDialog; without one it waits through a TaskCompletionSource tied to Closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SelveLix.Foundation;
using SelveLix.Resources;

namespace SelveLix.Views;

public enum MessageBoxButton { OK, OKCancel, YesNo, YesNoCancel }

public enum MessageBoxImage { None, Information, Question, Warning, Error }

public enum MessageBoxResult { None, OK, Cancel, Yes, No }

/// <summary>A short message with an icon and its answer buttons.</summary>
public static class MessageDialog
{
    /// <summary>Over the main window while it shows, otherwise on its own; the caller need not wait.</summary>
    public static Task<MessageBoxResult> Show(string text, string title,
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None) =>
        ShowAsync(App.Window is { IsVisible: true } main ? main : null, text, title, button, image);

    /// <summary>
    /// Modal to the owner when it shows. Closing the window answers Cancel, or No when there is no
    /// Cancel, or OK for a lone OK.
    /// </summary>
    public static async Task<MessageBoxResult> ShowAsync(Window owner, string text, string title,
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
    {
        // Answers are listed in display order, and the last one doubles as the result when the
        // window is closed without a click.
        var answers = button switch
        {
            MessageBoxButton.OKCancel => new[] { (MessageBoxResult.OK, Strings.Dialog_OK), (MessageBoxResult.Cancel, Strings.Dialog_Cancel) },
            MessageBoxButton.YesNo => [(MessageBoxResult.Yes, Strings.Dialog_Yes), (MessageBoxResult.No, Strings.Dialog_No)],
            MessageBoxButton.YesNoCancel => [(MessageBoxResult.Yes, Strings.Dialog_Yes), (MessageBoxResult.No, Strings.Dialog_No), (MessageBoxResult.Cancel, Strings.Dialog_Cancel)],
            _ => [(MessageBoxResult.OK, Strings.Dialog_OK)],
        };
        // For example, YesNo starts as No and YesNoCancel starts as Cancel, and those values stand
        // until a button overwrites the result.
        var result = answers[^1].Item1;
        var window = new Window();
        Ui.PrepareDialog(window, title, 420);
        if (owner != null) window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var buttons = new List<Control>();
        foreach (var (answer, label) in answers)
        {
            var choice = Ui.Button(label, () => { result = answer; window.Close(); });
            choice.MinWidth = 80;
            // The first button is the default for Enter and carries the accent style. Escape
            // triggers the Cancel button, or the sole OK button.
            choice.IsDefault = buttons.Count == 0;
            if (answer is MessageBoxResult.Cancel || answers.Length == 1) choice.IsCancel = true;
            if (buttons.Count == 0) choice.Classes.Add("accent");
            buttons.Add(choice);
        }
        var actions = Ui.Buttons(buttons.ToArray());
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        actions.Margin = new Thickness(0, 20, 0, 0);
        DockPanel.SetDock(actions, Dock.Bottom);
        var body = new DockPanel { Margin = new Thickness(20) };
        body.Children.Add(actions);
        // Glyph is null for None, and then the message has no icon beside it.
        if (Glyph(image) is var (glyph, color))
        {
            var icon = Ui.Icon(glyph, 28, color);
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 0, 14, 0);
            DockPanel.SetDock(icon, Dock.Left);
            body.Children.Add(icon);
        }
        // The text is added last so the DockPanel gives it all the space left by the buttons and
        // the icon.
        body.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        window.Content = body;
        if (owner != null) await window.ShowDialog(owner);
        else
        {
            // Without an owner the window is shown non-modally, and the task completes on Closed,
            // so the result is returned only after the window is gone.
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
        }
        return result;
    }

    /// <summary>
    /// Pairs each icon glyph with the theme brush key used for its colour.
    /// </summary>
    static (string, string)? Glyph(MessageBoxImage image) => image switch
    {
        MessageBoxImage.Error => (Icons.ErrorCircle, "SystemFillColorCriticalBrush"),
        MessageBoxImage.Warning => (Icons.Warning, "SystemFillColorCautionBrush"),
        MessageBoxImage.Information => (Icons.Info, "AccentTextFillColorPrimaryBrush"),
        MessageBoxImage.Question => (Icons.QuestionCircle, "AccentTextFillColorPrimaryBrush"),
        _ => null,
    };
}
