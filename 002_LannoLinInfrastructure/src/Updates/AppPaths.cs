/*
 * Describes where the application keeps its data: a root folder fixed at construction, an optional
 * database path, and subfolders derived from that root.
 */
namespace LannoLin.Infrastructure.Updates;

public sealed class AppPaths
{
    public AppPaths(string dataFolder)
    {
        DataFolder = dataFolder;
    }

    public string DataFolder { get; }

    public string DatabasePath { get; init; } = string.Empty;

    /// <summary>
    /// Computed on each read and not created on disk; a root of C:\data gives C:\data\Logs.
    /// </summary>
    public string LogsFolder => Path.Combine(DataFolder, "Logs");

    public string UpdatesFolder => Path.Combine(DataFolder, "Updates");

    public string PendingReportsFolder => Path.Combine(DataFolder, "PendingReports");

    public static string DefaultDataFolder() => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "ValvaFen",
        "LannoLin");
}
