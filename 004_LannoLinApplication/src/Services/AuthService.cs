/*
 * Hashes and verifies passwords with PBKDF2-SHA256 and signs users in against the database.
 * HashPassword returns a Base64 hash and salt pair. VerifyPassword re-derives the hash with the
 * same iteration count and key size, so these constants must match whatever produced the stored
 * values. AuthenticateAsync finds an active user by business and username and refuses locked
 * accounts. It counts failed attempts and locks the account after five; on success it resets the
 * counters, opens a session and writes an audit entry, committing each outcome with a single
 * SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;
using System.Security.Cryptography;

namespace LannoLin.Application.Services;

public sealed class AuthService : IAuthService
{
    /// <summary>
    /// The count is not stored with the hash, so changing it makes every existing stored hash fail
    /// verification.
    /// </summary>
    private const int Iterations = 100000; 
    /// <summary>
    /// Derived key length in bytes; 32 bytes encode to a 44-character Base64 string.
    /// </summary>
    private const int HashSize = 32;

    private readonly IEllaVanDbContext _db;

    public AuthService(IEllaVanDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Whitespace-only passwords throw, and each call draws a fresh 16-byte salt, so hashing the
    /// same password twice gives different hash strings.
    /// </summary>
    public (string hash, string salt) HashPassword(string password)
    {
        if (string.IsNullOrWhiteSpace(password))
            throw new DomainException("AUTH_EMPTY_PASSWORD", "Password cannot be empty.");

        var saltBytes = RandomNumberGenerator.GetBytes(16);
        var hashBytes = Rfc2898DeriveBytes.Pbkdf2(
            password, 
            saltBytes, 
            Iterations, 
            HashAlgorithmName.SHA256, 
            HashSize);

        return (Convert.ToBase64String(hashBytes), Convert.ToBase64String(saltBytes));
    }

    /// <summary>
    /// Empty inputs return false instead of throwing, but a stored value that is not valid Base64
    /// makes Convert.FromBase64String throw a FormatException.
    /// </summary>
    public bool VerifyPassword(string password, string storedHash, string storedSalt)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(storedHash) || string.IsNullOrEmpty(storedSalt))
            return false;

        var saltBytes = Convert.FromBase64String(storedSalt);
        var hashBytes = Convert.FromBase64String(storedHash);

        var computedHash = Rfc2898DeriveBytes.Pbkdf2(
            password,
            saltBytes,
            Iterations,
            HashAlgorithmName.SHA256,
            HashSize);

        // FixedTimeEquals takes the same time wherever the bytes first differ, and it returns
        // false when the lengths differ.
        return CryptographicOperations.FixedTimeEquals(computedHash, hashBytes);
    }

    public async Task<User?> AuthenticateAsync(
        Guid businessId,
        string username,
        string password,
        CancellationToken ct = default)
    {
        // Only active users of the given business match, and Role is loaded with the user so
        // callers can read it from the returned entity.
        var user = await _db.Users
            .Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.BusinessId == businessId && u.Username == username && u.IsActive, ct);

        // An unknown user gets the same code and message as a wrong password.
        if (user is null)
            throw new DomainException("AUTH_INVALID_CREDENTIALS", "Invalid username or password.");

        // The lock is checked before the password, so while it lasts even a correct password is
        // refused and no failure is counted.
        if (user.LockedUntilUtc.HasValue && user.LockedUntilUtc.Value > DateTime.UtcNow)
            throw new DomainException("AUTH_LOCKED", $"Account is locked until {user.LockedUntilUtc.Value:HH:mm} UTC due to failed login attempts.");

        if (!VerifyPassword(password, user.PasswordHash, user.PasswordSalt))
        {
            // The counter only resets on success. After the fifth failure it stays at 5 or more,
            // so each failure after the lock expires sets a new 15-minute lock.
            user.FailedLoginAttempts++;
            if (user.FailedLoginAttempts >= 5)
            {
                user.LockedUntilUtc = DateTime.UtcNow.AddMinutes(15);
            }

            _db.AuditLogs.Add(new AuditLog
            {
                BusinessId = businessId,
                UserId = user.Id,
                Username = user.Username,
                Action = "LoginFailed",
                EntityName = nameof(User),
                EntityId = user.Id.ToString(),
                Details = $"Failed login attempt #{user.FailedLoginAttempts}."
            });

            // The counter, the lock and the audit entry are saved before the exception, so the
            // failure persists.
            await _db.SaveChangesAsync(ct);
            throw new DomainException("AUTH_INVALID_CREDENTIALS", "Invalid username or password.");
        }

        // Success
        user.FailedLoginAttempts = 0;
        user.LockedUntilUtc = null;
        user.LastLoginUtc = DateTime.UtcNow;

        _db.UserSessions.Add(new UserSession
        {
            BusinessId = businessId,
            UserId = user.Id,
            StartedAtUtc = DateTime.UtcNow,
            IsActive = true
        });

        _db.AuditLogs.Add(new AuditLog
        {
            BusinessId = businessId,
            UserId = user.Id,
            Username = user.Username,
            Action = "LoginSuccess",
            EntityName = nameof(User),
            EntityId = user.Id.ToString(),
            Details = "User signed in."
        });

        // The user updates, the new session and the audit entry are committed together.
        await _db.SaveChangesAsync(ct);
        return user;
    }
}
