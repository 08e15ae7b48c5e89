/*
 * Defines the shapes that System.Text.Json uses to read the update feed. UpdateFeed is the
 * top-level object; it holds a FeedRelease for the latest version, lists of FeedRelease and
 * FeedNotification, and a loose config map. Every property carries an explicit JsonPropertyName,
 * so renaming a C# member leaves the wire name unchanged, but editing the attribute changes it.
 */
using System.Text.Json.Serialization;

namespace LannoLin.Infrastructure.Updates;

/// <summary>
/// A single entry in the feed's <c>history</c> array — one row per shipped version.
/// </summary>
public sealed record FeedRelease(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("notes")] string Notes,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long? Size,
    [property: JsonPropertyName("publishedAt")] DateTime PublishedAt);

/// <summary>
/// A product-wide notification served in the feed's <c>notifications</c> array.
/// </summary>
public sealed record FeedNotification(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("link")] string Link,
    [property: JsonPropertyName("publishedAt")] DateTime PublishedAt,
    [property: JsonPropertyName("expiresAt")] DateTime? ExpiresAt);

/// <summary>
/// The update feed: release history, update flags, notifications and configuration values.
/// </summary>
public sealed class UpdateFeed
{
    /// <summary>
    /// If the feed omits these keys, they stay as empty strings rather than null.
    /// </summary>
    [JsonPropertyName("typ")]
    public string Typ { get; set; } = string.Empty;

    [JsonPropertyName("product")]
    public string Product { get; set; } = string.Empty;

    /// <summary>
    /// Stays DateTime.MinValue if the feed omits iat.
    /// </summary>
    [JsonPropertyName("iat")]
    public DateTime IssuedAt { get; set; }

    [JsonPropertyName("latest")]
    public FeedRelease? Latest { get; set; }

    /// <summary>
    /// Starts as an empty list, but an explicit JSON null sets it to null, so readers must
    /// null-check it.
    /// </summary>
    [JsonPropertyName("history")]
    public List<FeedRelease>? History { get; set; } = new();

    [JsonPropertyName("updateAvailable")]
    public bool UpdateAvailable { get; set; }

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    [JsonPropertyName("notifications")]
    public List<FeedNotification>? Notifications { get; set; } = new();

    /// <summary>
    /// Values stay as raw JsonElement, so each consumer decides how to read its own key.
    /// </summary>
    [JsonPropertyName("config")]
    public Dictionary<string, System.Text.Json.JsonElement>? Config { get; set; } = new();
}
