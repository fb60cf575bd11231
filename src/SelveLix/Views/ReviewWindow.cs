/*
 * Collects a star rating, a name and a text in one shared window, checks them locally, posts them
 * as JSON through a replaceable transport and shows the server's verdict. A 200 answer marks the
 * installation as done in installation.json, swaps the form for a thanks page and raises
 * SentChanged. A 400, a 409 or any other answer shows an error on a field or below the form.
 * Installation manages that file, which holds a random number and the sent flag, under a lock
 * shared by reads and writes.
 */
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using SelveLix.Core.Reviews;
using SelveLix.Foundation;
using SelveLix.Resources;
using K = BelsaRel.SettingsKit;

namespace SelveLix.Views;

/// <summary>Asks for a 1 to 5 star rating, a name and a text, and sends them once.</summary>
public sealed class ReviewWindow : Window
{
    static ReviewWindow? s_shared;

    /// <summary>Replace it to send reviews somewhere other than the maker's service.</summary>
    public static IReviewTransport Transport { get; set; } = new HttpReviewTransport();

    /// <summary>Raised on the UI thread once a review has been accepted.</summary>
    public static event Action? SentChanged;

    /// <summary>
    /// The file is read on every call, and it is created when it has no number yet.
    /// </summary>
    public static bool IsSent => Installation.Read().ReviewSent;

    public static string CommandTitle => IsSent ? Strings.Review_SentCommand : Strings.Review_Command;

    public static void ShowSingle()
    {
        // One window; a closed Avalonia window can't be shown again, so Closed forgets it.
        s_shared ??= new ReviewWindow();
        Ui.Present(s_shared);
    }

    readonly ToggleButton[] _stars = new ToggleButton[5];
    readonly TextBox _name = new() { MaxLength = 100 };
    readonly TextBox _text = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 140 };
    readonly Dictionary<ReviewField, TextBlock> _errors = new();
    /// <summary>
    /// This shared status line, below the form, carries server and network messages and stays
    /// hidden until ShowError sets it.
    /// </summary>
    readonly TextBlock _status = K.SettingsUi.Note("", K.SettingsTone.Danger);
    readonly Button _send = new() { Content = Strings.Review_Send, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// The rating stays 0 until a star is clicked, and Send treats 0 as a missing rating.
    /// </summary>
    int _rating;

    internal ReviewWindow()
    {
        Ui.PrepareDialog(this, Strings.Review_WindowTitle, 460);
        var stars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        for (var i = 0; i < 5; i++)
        {
            // Each loop pass gets its own copy, so each click handler captures its own star count.
            var count = i + 1;
            var star = _stars[i] = new ToggleButton { Content = "\u2605", FontSize = 18, Padding = new Thickness(8, 2) };
            var label = string.Format(Strings.Review_Stars, count);
            ToolTip.SetTip(star, label);
            AutomationProperties.SetName(star, label);
            // Stars up to the chosen one are lit, whatever the toggle did.
            star.Click += (_, _) => { _rating = count; for (var j = 0; j < 5; j++) _stars[j].IsChecked = j < count; };
            stars.Children.Add(star);
        }
        AutomationProperties.SetName(_name, Strings.Review_Name);
        AutomationProperties.SetName(_text, Strings.Review_Text);
        _send.Click += async (_, _) => await Send();
        var form = new StackPanel { Margin = new Thickness(24), Spacing = 6 };
        form.Children.Add(new TextBlock { Text = Strings.Review_Heading, FontSize = 20, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        form.Children.Add(Ui.Secondary(Strings.Review_Note, top: 0));
        foreach (var (field, title, control) in new (ReviewField, string, Control)[]
            { (ReviewField.Rating, Strings.Review_Rating, stars), (ReviewField.Name, Strings.Review_Name, _name), (ReviewField.Text, Strings.Review_Text, _text) })
        {
            form.Children.Add(new TextBlock { Text = title, Margin = new Thickness(0, 10, 0, 0) });
            form.Children.Add(control);
            // One hidden error line sits under each field, keyed by that field so ShowError can
            // reveal it.
            var error = _errors[field] = K.SettingsUi.Note("", K.SettingsTone.Danger);
            error.IsVisible = false;
            form.Children.Add(error);
        }
        _status.IsVisible = false;
        form.Children.Add(_status);
        form.Children.Add(_send);
        Content = form;
        // s_shared is cleared only if it still points at this window, so ShowSingle builds a fresh
        // one next time.
        Closed += (_, _) => { if (s_shared == this) s_shared = null; };
    }

    /// <summary>Checks the fields, then posts the review and shows the answer.</summary>
    internal async Task Send()
    {
        var name = _name.Text?.Trim() ?? "";
        var text = _text.Text?.Trim() ?? "";
        ShowError(null);
        // The fields are checked in the order rating, name, text, and only the first gap is
        // reported. For example, with no stars and an empty name, only the rating error shows.
        ReviewField? missing = _rating is < 1 or > 5 ? ReviewField.Rating
            : name.Length == 0 ? ReviewField.Name
            : text.Length == 0 ? ReviewField.Text : null;
        if (missing is { } field) { ShowError(field); return; }
        // The anonymous object's property names become the JSON keys, so the trimmed name and text
        // are sent under the keys name and text.
        var json = JsonSerializer.Serialize(new
        {
            installation = AppInstallCount.Id,
            product = AppInstallCount.Product,
            language = AppInstallCount.Language,
            version = AppInfo.Version,
            rating = _rating,
            name,
            text,
        });
        // The button is disabled while posting so repeated clicks cannot send twice.
        _send.IsEnabled = false;
        _send.Content = Strings.Review_Sending;
        int status;
        string body;
        // Any exception from building the address or from the transport becomes status 0, which
        // falls through to the try-later message.
        try { (status, body) = await Transport.PostJsonAsync(new Uri(InstallationId.ServiceAddress, "reviews"), json, CancellationToken.None); }
        catch (Exception) { (status, body) = (0, ""); }
        _send.Content = Strings.Review_Send;
        _send.IsEnabled = true;
        // A 400 answer shows the named field's error when FieldOf finds one, and otherwise shows
        // the general invalid message. A 409 answer gets the already-sent text.
        if (status == 200)
        {
            // The flag is written before SentChanged is raised, so handlers that read IsSent or
            // CommandTitle already see the sent state.
            Installation.Write(Installation.Read() with { ReviewSent = true });
            ShowThanks();
            SentChanged?.Invoke();
        }
        else if (status == 400) ShowError(FieldOf(body), Strings.Review_InvalidOther);
        else ShowError(null, status == 409 ? Strings.Review_AlreadyText : Strings.Review_TryLater);
    }

    /// <summary>The field a 400 answer names; "other" or an unreadable answer gives null.</summary>
    static ReviewField? FieldOf(string body)
    {
        try
        {
            using var answer = JsonDocument.Parse(body);
            // Names are matched without regard to case, so a field of "name" maps to Name.
            if (answer.RootElement.TryGetProperty("field", out var field) &&
                Enum.TryParse<ReviewField>(field.GetString(), true, out var known)) return known;
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>Hides all errors, then shows the field's own error or the message below the form.</summary>
    void ShowError(ReviewField? field, string? message = null)
    {
        foreach (var error in _errors.Values) error.IsVisible = false;
        _status.IsVisible = false;
        // A field error takes precedence over the message, and when both are null the call only
        // clears.
        if (field is { } f)
        {
            _errors[f].Text = f switch
            {
                ReviewField.Rating => Strings.Review_InvalidRating,
                ReviewField.Name => Strings.Review_InvalidName,
                _ => Strings.Review_InvalidText,
            };
            _errors[f].IsVisible = true;
        }
        else if (message != null)
        {
            _status.Text = message;
            _status.IsVisible = true;
        }
    }

    void ShowThanks()
    {
        var page = new StackPanel { Margin = new Thickness(24), Spacing = 8 };
        page.Children.Add(new TextBlock { Text = Strings.Review_ThanksTitle, FontSize = 20, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        page.Children.Add(new TextBlock { Text = Strings.Review_ThanksText, TextWrapping = TextWrapping.Wrap });
        // The OK button closes the window, which lets ShowSingle build a fresh form later.
        var close = Ui.Button(Strings.Dialog_OK, Close);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        page.Children.Add(close);
        Content = page;
    }

    /// <summary>
    /// installation.json in the settings folder: a number made once, standing in for the machine
    /// ID, and whether this installation's review was accepted.
    /// </summary>
    public static class Installation
    {
        static readonly object s_lock = new();
        /// <summary>
        /// Web defaults give camelCase property names and read them without regard to case.
        /// </summary>
        static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

        internal sealed record State(Guid Number, bool ReviewSent);

        static string FilePath => Path.Combine(AppInfo.SettingsFolder, "installation.json");

        public static Guid InstallationNumber() => Read().Number;

        /// <summary>Reads the file, making and saving a new number when it has none.</summary>
        internal static State Read()
        {
            lock (s_lock)
            {
                State? state = null;
                // A missing or locked file, or bad JSON, leaves state null, so a fresh number is
                // made.
                try { state = JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath), s_json); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
                // A state without a usable number is replaced, but its ReviewSent flag is carried
                // over.
                if (state is { Number: var number } && number != Guid.Empty) return state;
                state = new State(Guid.NewGuid(), state?.ReviewSent ?? false);
                // Write takes the same lock again, and C# locks are reentrant, so this does not
                // deadlock.
                Write(state);
                return state;
            }
        }

        internal static void Write(State state)
        {
            lock (s_lock)
            {
                // The settings folder is created first so the write succeeds on a first run.
                Directory.CreateDirectory(AppInfo.SettingsFolder);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(state, s_json));
            }
        }
    }
}
