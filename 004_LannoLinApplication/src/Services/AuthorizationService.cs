/*
 * Seeds the permission catalogue and default role grants, resolves the permission codes a user
 * holds through their role, lists users and roles, and creates users. SeedPermissionsAsync first
 * adds any codes from PermissionCodes.All that are missing from the database. It then tops up
 * Owner and Administrator with every permission and gives other roles a default set only when they
 * have none. Permission checks go from the user's RoleId through RolePermissions to
 * Permission.Code. CreateUserAsync normalizes the username and hands password hashing to
 * IAuthService.
 */
using Microsoft.EntityFrameworkCore;
using LannoLin.Application.Interfaces;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;

namespace LannoLin.Application.Services;

public sealed class AuthorizationService : IAuthorizationService
{
    private readonly IEllaVanDbContext _db;
    private readonly IAuthService _auth;

    public AuthorizationService(IEllaVanDbContext db, IAuthService auth)
    {
        _db = db;
        _auth = auth;
    }

    public async Task SeedPermissionsAsync(CancellationToken ct = default)
    {
        // Existing codes go into a set, so running the seed again only adds catalogue entries the
        // database lacks.
        var existingCodes = await _db.Permissions.Select(p => p.Code).ToListAsync(ct);
        var existingSet = existingCodes.ToHashSet();
        var added = new List<Permission>();

        foreach (var (code, module, desc) in PermissionCodes.All)
        {
            if (!existingSet.Contains(code))
            {
                var perm = new Permission { Code = code, Module = module, Description = desc };
                _db.Permissions.Add(perm);
                added.Add(perm);
            }
        }
        
        if (added.Count > 0)
        {
            // Saving here makes the new permissions visible to the dictionary query that follows,
            // so their Ids can be used for grants.
            await _db.SaveChangesAsync(ct);
        }

        // Stage defaults even when the roles already exist. This keeps seed
        // updates non-destructive for user-modified permissions and repairs
        // deployments that previously received Owner/Administrator rows
        // without RolePermission rows.
        var allPerms = await _db.Permissions.ToDictionaryAsync(p => p.Code, ct);
        // Grants are loaded with the roles so existing links can be checked without a query per
        // role.
        var roles = await _db.Roles.Include(r => r.RolePermissions).ToListAsync(ct);

        foreach (var role in roles)
        {
            // These two roles gain every permission they lack, even when they already hold some;
            // existing grants are never removed.
            if (role.Name is "Owner" or "Administrator")
            {
                var existingIds = role.RolePermissions.Select(rp => rp.PermissionId).ToHashSet();
                foreach (var perm in allPerms.Values)
                {
                    if (!existingIds.Contains(perm.Id))
                    {
                        _db.RolePermissions.Add(new RolePermission { RoleId = role.Id, PermissionId = perm.Id });
                    }
                }

                continue;
            }

            // Any other role with at least one grant is left untouched, so grants changed by users
            // survive a reseed.
            if (role.RolePermissions.Count > 0)
            {
                continue;
            }

            // A Manager gets every catalogue code except the three excluded, a Cashier gets four
            // codes, and any unlisted role name gets only Sales.View.
            var codes = role.Name switch
            {
                "Manager" => PermissionCodes.All.Select(x => x.Code).Where(c => c != "Users.Manage" && c != "Licensing.Manage" && c != "Inventory.EditProduct").ToList(),
                "Accountant" => new List<string> { "Sales.View", "Purchases.View", "Inventory.View", "Accounting.View", "Accounting.PostVoucher", "Reports.Financial" },
                "Cashier" => new List<string> { "Sales.View", "Sales.Create", "Sales.Discount", "Inventory.View" },
                "Purchase Operator" => new List<string> { "Purchases.View", "Purchases.Create", "Purchases.Return", "Inventory.View" },
                "Inventory Operator" => new List<string> { "Inventory.View", "Inventory.BatchOverride" },
                "Auditor" => new List<string> { "Sales.View", "Purchases.View", "Inventory.View", "Accounting.View", "Reports.Financial" },
                _ => new List<string> { "Sales.View" }
            };

            foreach (var code in codes)
            {
                // Codes not present in the catalogue are skipped without error.
                if (allPerms.TryGetValue(code, out var p))
                {
                    _db.RolePermissions.Add(new RolePermission { RoleId = role.Id, PermissionId = p.Id });
                }
            }
        }

        // A single save commits all staged grants, and it runs even when nothing was staged.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// An unknown user yields an empty set rather than an error.
    /// </summary>
    public async Task<HashSet<string>> GetUserPermissionsAsync(Guid userId, CancellationToken ct = default)
    {
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user == null) return new HashSet<string>();

        var perms = await _db.RolePermissions
            .Where(rp => rp.RoleId == user.RoleId)
            .Select(rp => rp.Permission.Code)
            .ToListAsync(ct);

        // The set ignores case, so a check for "sales.view" matches a stored "Sales.View".
        return perms.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public async Task<bool> HasPermissionAsync(Guid userId, string permissionCode, CancellationToken ct = default)
    {
        var perms = await GetUserPermissionsAsync(userId, ct);
        return perms.Contains(permissionCode);
    }

    public async Task<IReadOnlyList<User>> GetUsersAsync(Guid businessId, CancellationToken ct = default) =>
        await _db.Users.Include(u => u.Role).Where(u => u.BusinessId == businessId).OrderBy(u => u.Username).ToListAsync(ct);

    public async Task<IReadOnlyList<Role>> GetRolesAsync(CancellationToken ct = default) =>
        await _db.Roles.OrderBy(r => r.Name).ToListAsync(ct);

    public async Task<User> CreateUserAsync(Guid businessId, string username, string fullName, string password, Guid roleId, Guid? actorUserId = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(username))
            throw new DomainException("USER_NAME_REQUIRED", "Username is required.");

        // Trimming and lowercasing before the duplicate check make " Admin " and "admin" collide;
        // uniqueness is enforced within one business only.
        var cleanUsername = username.Trim().ToLowerInvariant();

        var exists = await _db.Users.AnyAsync(u => u.BusinessId == businessId && u.Username == cleanUsername, ct);
        if (exists)
            throw new DomainException("USER_EXISTS", $"Username '{cleanUsername}' already exists.");

        // HashPassword throws on an empty or whitespace password before any entity is added.
        var (hash, salt) = _auth.HashPassword(password);

        var user = new User
        {
            BusinessId = businessId,
            Username = cleanUsername,
            FullName = string.IsNullOrWhiteSpace(fullName) ? cleanUsername : fullName.Trim(),
            PasswordHash = hash,
            PasswordSalt = salt,
            RoleId = roleId,
            IsActive = true
        };

        _db.Users.Add(user);

        // The audit UserId is the acting user, which is null when no actor is passed.
        _db.AuditLogs.Add(new AuditLog
        {
            BusinessId = businessId,
            UserId = actorUserId,
            Action = "UserCreated",
            EntityName = "User",
            EntityId = user.Id.ToString(),
            Details = $"Created user '{cleanUsername}'."
        });

        // The new user and the audit entry are committed together.
        await _db.SaveChangesAsync(ct);
        return user;
    }
}
