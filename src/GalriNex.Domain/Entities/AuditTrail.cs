/*
 * One logged action: who did it, what kind, and which entity. OldValues and NewValues are free
 * text beside the description.
 */
using GalriNex.Domain.Enums;

namespace GalriNex.Domain.Entities;

public class AuditTrail : BaseEntity
{
    public string UserName { get; set; } = string.Empty;
    public AuditAction Action { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public int? EntityId { get; set; }
    public string? Description { get; set; }
    public string? OldValues { get; set; }
    public string? NewValues { get; set; }
}
