/*
 * Drives the review window headlessly with a recording transport in place of the web service. A
 * star toggle is clicked, the name and text boxes are filled and Send is awaited; then the posted
 * JSON, the visible messages and the sent flag are checked. Use points preferences at a new folder
 * and installs the transport before each test, because ReviewWindow.Transport is static and
 * shared.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using SelveLix.Core.Reviews;
using SelveLix.Foundation;
using SelveLix.Resources;
using SelveLix.Views;
using Xunit;

namespace SelveLix.Tests;

// [AvaloniaFact] throughout: the tests share the settings folder, and the UI thread runs them one at a time.
public class ReviewTests
{
    /// <summary>
    /// Records each post; status 0 throws, as the transport does when the service cannot be
    /// reached, and any other status returns with the given body.
    /// </summary>
    sealed class Service(int status, string body = "") : IReviewTransport
    {
        public List<(Uri Url, string Json)> Posts { get; } = [];

        public Task<(int, string)> PostJsonAsync(Uri url, string json, CancellationToken cancellation)
        {
            Posts.Add((url, json));
            // Status 0 stands for an unreachable service.
            return status == 0 ? throw new HttpRequestException("offline") : Task.FromResult((status, body));
        }
    }

    static Service Use(Service service)
    {
        Preferences.UseFolder(Directory.CreateTempSubdirectory("selvelix-review-").FullName);
        ReviewWindow.Transport = service;
        return service;
    }

    static async Task<ReviewWindow> Send(int stars, string name, string text)
    {
        var window = new ReviewWindow();
        // Stars count from one, so clicking the Nth toggle picks rating N, and zero stars leaves
        // every toggle off.
        if (stars > 0) window.GetLogicalDescendants().OfType<ToggleButton>().ElementAt(stars - 1).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // In layout order, the first text box is the name and the second the review text.
        var boxes = window.GetLogicalDescendants().OfType<TextBox>().ToArray();
        (boxes[0].Text, boxes[1].Text) = (name, text);
        await window.Send();
        return window;
    }

    /// <summary>
    /// Only visible text blocks count, so hidden error or thanks messages do not show up here.
    /// </summary>
    static IEnumerable<string?> Shown(ReviewWindow window) =>
        window.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsVisible).Select(t => t.Text);

    /// <summary>
    /// Looks up a message by key in the current culture, so the expectations match what the window
    /// shows.
    /// </summary>
    static string Text(string key) => Strings.ResourceManager.GetString(key, Strings.Culture)!;

    [AvaloniaFact]
    public async Task AcceptedReviewIsSavedAndThanked()
    {
        var service = Use(new Service(200, """{"ok":true}"""));
        var number = ReviewWindow.Installation.InstallationNumber();
        var raised = 0;
        Action count = () => raised++;
        // The handler is removed in finally because the event is static and would outlive this
        // test.
        ReviewWindow.SentChanged += count;
        ReviewWindow window;
        try { window = await Send(4, " Reviewer ", "Fine app"); }
        finally { ReviewWindow.SentChanged -= count; }

        var (url, json) = Assert.Single(service.Posts);
        Assert.Equal(new Uri(InstallationId.ServiceAddress, "reviews"), url);
        var sent = JsonDocument.Parse(json).RootElement;
        Assert.Equal(AppInstallCount.Id, sent.GetProperty("installation").GetString());
        Assert.Equal(["deck", AppInstallCount.Language, AppInfo.Version, "Reviewer", "Fine app"],
            new[] { "product", "language", "version", "name", "text" }.Select(p => sent.GetProperty(p).GetString()));
        Assert.Equal(4, sent.GetProperty("rating").GetInt32());
        Assert.Contains(Strings.Review_ThanksText, Shown(window));
        Assert.Equal(1, raised);
        Assert.True(ReviewWindow.IsSent);
        // The number made before stays in installation.json beside the sent mark.
        Assert.Equal(number, ReviewWindow.Installation.InstallationNumber());
    }

    [AvaloniaTheory]
    [InlineData(400, """{"field":"name","message":"empty"}""", "Review_InvalidName")]
    [InlineData(400, """{"field":"other","message":"spam"}""", "Review_InvalidOther")]
    [InlineData(409, """{"already":true}""", "Review_AlreadyText")]
    [InlineData(0, "", "Review_TryLater")]
    public async Task RefusedReviewShowsTheAnswer(int status, string body, string message)
    {
        var service = Use(new Service(status, body));
        var window = await Send(5, "Reviewer", "Fine app");
        Assert.Single(service.Posts);
        // Each refusal shows its own message: a field error maps to that field's message, a 409 to
        // the already-sent text and a thrown transport to try later, and none marks the review as
        // sent.
        Assert.Contains(Text(message), Shown(window));
        Assert.False(ReviewWindow.IsSent);
    }

    [AvaloniaTheory]
    [InlineData(0, "Reviewer", "Fine app", "Review_InvalidRating")]
    [InlineData(3, "  ", "Fine app", "Review_InvalidName")]
    [InlineData(3, "Reviewer", "", "Review_InvalidText")]
    public async Task IncompleteReviewIsNotSent(int stars, string name, string text, string message)
    {
        var service = Use(new Service(200));
        var window = await Send(stars, name, text);
        // Local checks stop the send before the transport, so nothing is posted.
        Assert.Empty(service.Posts);
        Assert.Contains(Text(message), Shown(window));
    }
}
