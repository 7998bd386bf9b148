/*
 * Whether one role may use one named feature; each pair is unique.
 */
using GalriNex.Domain.Enums;

namespace GalriNex.Domain.Entities;

public class RolePermission : BaseEntity
{
    public UserRole Role { get; set; }
    public string Feature { get; set; } = string.Empty;
    public bool IsAllowed { get; set; }
}
