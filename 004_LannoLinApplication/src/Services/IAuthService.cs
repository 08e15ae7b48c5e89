using LannoLin.Domain.Entities;

namespace LannoLin.Application.Services;

/// <summary>
/// Password hashing and sign-in for users scoped to one business.
/// </summary>
public interface IAuthService
{
    /// <summary>Hashes a plaintext password with a freshly generated salt.</summary>
    (string hash, string salt) HashPassword(string password);

    /// <summary>Returns true if <paramref name="password"/> matches the stored hash/salt.</summary>
    bool VerifyPassword(string password, string storedHash, string storedSalt);

    /// <summary>
    /// Validates username + password within a business.
    /// Returns the User on success; null on a wrong username OR wrong password
    /// (deliberately identical so the failure reason never leaks).
    /// </summary>
    Task<User?> AuthenticateAsync(Guid businessId, string username, string password, CancellationToken ct = default);
}

/// <summary>The account is locked and cannot sign in.</summary>
public class AccountLockedException : Exception
{
    /// <summary>
    /// Kept separate from a null AuthenticateAsync result, so a locked account is reported
    /// distinctly from bad credentials.
    /// </summary>
    public AccountLockedException(string message) : base(message) { }
}
