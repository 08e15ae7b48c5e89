namespace LannoLin.Application.Services;

/// <summary>
/// First-run setup: create the company, its Administrator, selected defaults,
/// the chart of accounts, and a first financial year.
///
/// The active business context is returned so the setup window can continue
/// straight into the application.
/// </summary>
public interface IBusinessSetupService
{
    /// <summary>
    /// Decides whether the first-run setup window is shown.
    /// </summary>
    Task<bool> IsSetupCompletedAsync(CancellationToken ct = default);

    /// <summary>
    /// Creates the company, Administrator, chart of accounts and first financial year, and returns
    /// the context to continue straight into the app.
    /// </summary>
    Task<ActiveBusinessContext> CompleteInitialSetupAsync(InitialSetupRequest request, CancellationToken ct = default);

    /// <summary>
    /// The context used after setup has already completed.
    /// </summary>
    Task<ActiveBusinessContext> GetActiveBusinessContextAsync(CancellationToken ct = default);
}
