using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.Application.Interfaces;

/// <summary>
/// Service for logging and querying audit trail entries.
/// </summary>
public interface IAuditService
{
    /// <summary>
    /// Logs an audit entry for a user action.
    /// </summary>
    Task LogAsync(
        string userName,
        AuditAction action,
        string entityType,
        int? entityId,
        string description,
        string? oldValues = null,
        string? newValues = null);

    /// <summary>
    /// Retrieves audit trail entries, optionally filtered by date range, user, or entity type.
    /// </summary>
    Task<IEnumerable<AuditTrail>> GetAuditTrailAsync(
        DateTime? from = null,
        DateTime? to = null,
        string? userName = null,
        string? entityType = null);
}
