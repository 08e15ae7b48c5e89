/*
 * A stored notification not scoped to a business: external id, kind, source, title, body and
 * optional link, with UTC publish and optional expiry times, plus whether and when it was seen.
 */
using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class AppNotification : BaseEntity
{
    public string ExternalId { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string? Link { get; set; }
    public DateTime PublishedAtUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public bool IsSeen { get; set; }
    public DateTime? SeenAtUtc { get; set; }
}
