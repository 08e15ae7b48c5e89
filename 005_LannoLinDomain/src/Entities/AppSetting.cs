using LannoLin.Domain.Common;

namespace LannoLin.Domain.Entities;

public sealed class AppSetting : BaseEntity
{
    /// <summary>
    /// Null for a global setting, which the update service looks up with BusinessId == null.
    /// </summary>
    public Guid? BusinessId { get; set; }
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
}
