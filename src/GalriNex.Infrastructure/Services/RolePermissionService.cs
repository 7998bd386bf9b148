/*
 * Stores and reads per-role feature permissions in the RolePermissions table. Reads either filter
 * by role or list everything sorted by role, then feature. Saving upserts each entry keyed on the
 * role and feature pair and commits once at the end. Seeding fills a full role-by-feature grid,
 * but only while the table is empty, using the static feature list and the default allow map.
 */
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace GalriNex.Infrastructure.Services;

public class RolePermissionService : IRolePermissionService
{
    private readonly PayrollDbContext _context;

    public RolePermissionService(PayrollDbContext context)
    {
        _context = context;
    }

    public async Task<IEnumerable<RolePermission>> GetPermissionsForRoleAsync(UserRole role)
    {
        return await _context.RolePermissions.Where(rp => rp.Role == role).ToListAsync();
    }

    public async Task<IEnumerable<RolePermission>> GetAllPermissionsAsync()
    {
        return await _context.RolePermissions.OrderBy(rp => rp.Role).ThenBy(rp => rp.Feature).ToListAsync();
    }

    public async Task SavePermissionsAsync(IEnumerable<RolePermission> permissions)
    {
        foreach (var perm in permissions)
        {
            // Each permission runs its own lookup query. A matching row only has IsAllowed and
            // UpdatedAt changed, while an unmatched permission is inserted as given.
            var existing = await _context.RolePermissions
                .FirstOrDefaultAsync(rp => rp.Role == perm.Role && rp.Feature == perm.Feature);
            if (existing != null)
            {
                existing.IsAllowed = perm.IsAllowed;
                existing.UpdatedAt = DateTime.Now;
            }
            else
            {
                perm.CreatedBy = "System";
                _context.RolePermissions.Add(perm);
            }
        }
        // One save covers the whole batch, so nothing is written if the loop throws before this
        // point.
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Seeds the defaults table with a matrix replicating the original hardcoded RBAC when the
    /// table is still empty — guarantees existing installs don't lose access on upgrade.
    /// </summary>
    public async Task EnsureDefaultPermissionsAsync()
    {
        // Any existing row, even a single one, skips seeding entirely, so missing role and feature
        // pairs are not filled in later.
        if (await _context.RolePermissions.AnyAsync()) return;

        foreach (var role in Enum.GetValues<UserRole>())
        {
            // A role absent from the map gets an empty list, so every feature is stored as denied
            // for it.
            var allowed = DefaultAllowed.GetValueOrDefault(role, Array.Empty<string>());
            foreach (var feature in AllFeatures)
            {
                _context.RolePermissions.Add(new RolePermission
                {
                    Role = role,
                    Feature = feature,
                    IsAllowed = allowed.Contains(feature),
                    CreatedBy = "System"
                });
            }
        }
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Seeding creates one row per role for each of these names, and the Administrator default
    /// reuses this same array.
    /// </summary>
    public static readonly string[] AllFeatures = { "Payroll", "Leave", "Loans", "Setup", "UserManagement", "BackupRestore" };

    private static readonly Dictionary<UserRole, string[]> DefaultAllowed = new()
    {
        [UserRole.Administrator] = AllFeatures,
        [UserRole.HRManager] = new[] { "Payroll", "Leave", "Loans" },
        [UserRole.Accountant] = new[] { "Leave", "Loans" },
        [UserRole.PayrollManager] = new[] { "Payroll", "Loans" },
        [UserRole.Viewer] = Array.Empty<string>()
    };
}
