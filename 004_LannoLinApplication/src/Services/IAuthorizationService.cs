using LannoLin.Domain.Entities;

namespace LannoLin.Application.Services;

public interface IAuthorizationService
{
    /// <summary>
    /// Seeds the permission catalog, which is not scoped to a business.
    /// </summary>
    Task SeedPermissionsAsync(CancellationToken ct = default);

    /// <summary>The set of permission codes a user has.</summary>
    Task<HashSet<string>> GetUserPermissionsAsync(Guid userId, CancellationToken ct = default);

    /// <summary>True if the user's role grants the given permission code.</summary>
    Task<bool> HasPermissionAsync(Guid userId, string permissionCode, CancellationToken ct = default);

    /// <summary>
    /// Users are listed per business, while roles are shared across businesses.
    /// </summary>
    Task<IReadOnlyList<User>> GetUsersAsync(Guid businessId, CancellationToken ct = default);
    /// <summary>
    /// The shared role list that CreateUserAsync draws roleId from.
    /// </summary>
    Task<IReadOnlyList<Role>> GetRolesAsync(CancellationToken ct = default);

    /// <summary>Creates a user with the given role.</summary>
    Task<User> CreateUserAsync(Guid businessId, string username, string fullName, string password, Guid roleId, Guid? actorUserId = null, CancellationToken ct = default);
}
