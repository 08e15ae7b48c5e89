namespace LannoLin.Application.Interfaces;

/// <summary>
/// Called by every DB-writing service before it makes a change, so license
/// state is enforced in exactly one place instead of re-implemented (and
/// rebypassable) in each UI action. Throws when the current license state
/// does not allow writes.
/// </summary>
public interface ILicenseGate
{
    /// <summary>
    /// Must be called before any write; it throws rather than returning false, so a blocked write
    /// never reaches the database.
    /// </summary>
    Task EnsureCanCreateTransactionsAsync(CancellationToken ct = default);
}
