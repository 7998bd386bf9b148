using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.Application.Interfaces;

/// <summary>
/// Service for managing configurable role-based permissions.
/// </summary>
public interface IRolePermissionService
{
    /// <summary>Gets all permissions for a specific role.</summary>
    Task<IEnumerable<RolePermission>> GetPermissionsForRoleAsync(UserRole role);

    /// <summary>Gets all role-permission mappings.</summary>
    Task<IEnumerable<RolePermission>> GetAllPermissionsAsync();

    /// <summary>Saves or updates role-permission mappings.</summary>
    Task SavePermissionsAsync(IEnumerable<RolePermission> permissions);

    /// <summary>Seeds default permissions for all roles if none exist.</summary>
    Task EnsureDefaultPermissionsAsync();
}
