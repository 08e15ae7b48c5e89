namespace LannoLin.Application.Services;

/// <summary>
/// HSN/SAC reference lookup and seeding of the default HSN master.
/// </summary>
public interface IHsnReferenceService
{
    /// <summary>
    /// Seeds the reference list that SearchAsync queries.
    /// </summary>
    Task SeedDefaultHsnMasterAsync(CancellationToken ct = default);

    /// <summary>
    /// A null query lists everything.
    /// </summary>
    Task<IReadOnlyList<Domain.Entities.HsnMaster>> SearchAsync(string? query = null, CancellationToken ct = default);
}
