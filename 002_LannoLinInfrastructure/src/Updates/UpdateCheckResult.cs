namespace LannoLin.Infrastructure.Updates;

/// <summary>
/// Итог одной проверки обновлений. Не содержит локальных путей — только фид/сообщение.
/// </summary>
public sealed record UpdateCheckResult(
    bool Success,
    string Message,
    FeedRelease? Available,
    bool Mandatory,
    int UnreadCount);
