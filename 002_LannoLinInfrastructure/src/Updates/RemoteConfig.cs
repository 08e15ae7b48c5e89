namespace LannoLin.Infrastructure.Updates;

/// <summary>
/// `remote-config.json` — kill-switch + обязательные сообщения + интервал проверки обновлений.
/// Default — пустой kill-switch, 6 ч интервал.
/// </summary>
public sealed record RemoteConfig(
    IReadOnlySet<string> DisabledFeatures,
    string Banner,
    int UpdateCheckHours)
{
    /// <summary>
    /// Shared fallback instance with no disabled features, an empty banner and a six-hour update
    /// check interval.
    /// </summary>
    public static readonly RemoteConfig Default = new(
        new HashSet<string>(),
        string.Empty,
        6);

    /// <summary>
    /// Matching follows the set's own comparer, so a new HashSet here is case-sensitive.
    /// </summary>
    public bool IsDisabled(string feature) => DisabledFeatures.Contains(feature);
}
