/*
 * Records for cloud sessions and a page of them with an optional next-page cursor.
 */
using System.Text.Json.Serialization;

namespace SelveLix.Core.Deck;

public sealed record CloudSession(
    string Id, string? Name, string? Status, DateTimeOffset? UpdatedAt, [property: JsonIgnore] Uri? Url);

public sealed record CloudPage(IReadOnlyList<CloudSession> Sessions, string? NextCursor);
