/*
 * Writes audit entries and reads them back through the injected PayrollDbContext. LogAsync turns
 * its arguments into one AuditTrail row, copies the user name into CreatedBy, and saves it at
 * once. GetAuditTrailAsync adds optional filters to a single query and returns at most 500 rows,
 * newest first.
 */
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;

namespace GalriNex.Infrastructure.Services;

public class AuditService : IAuditService
{
    private readonly PayrollDbContext _context;

    public AuditService(PayrollDbContext context)
    {
        _context = context;
    }

    public async Task LogAsync(string userName, AuditAction action, string entityType, int? entityId, string description, string? oldValues = null, string? newValues = null)
    {
        var audit = new AuditTrail
        {
            UserName = userName, 
            Action = action, 
            EntityType = entityType, 
            EntityId = entityId, 
            Description = description, 
            OldValues = oldValues, 
            NewValues = newValues,
            CreatedBy = userName
        };
        _context.AuditTrails.Add(audit);
        // Saving here also commits any other pending changes already tracked by this same context.
        await _context.SaveChangesAsync();
    }

    public async Task<IEnumerable<AuditTrail>> GetAuditTrailAsync(DateTime? from = null, DateTime? to = null, string? userName = null, string? entityType = null)
    {
        var query = _context.AuditTrails.AsQueryable();
        // Both date bounds are inclusive.
        if (from.HasValue) query = query.Where(a => a.CreatedAt >= from.Value);
        if (to.HasValue) query = query.Where(a => a.CreatedAt <= to.Value);
        // User names match by substring, but entity types match only exactly. Blank or
        // whitespace-only filters are skipped.
        if (!string.IsNullOrWhiteSpace(userName)) query = query.Where(a => a.UserName.Contains(userName));
        if (!string.IsNullOrWhiteSpace(entityType)) query = query.Where(a => a.EntityType == entityType);
        
        return await query.OrderByDescending(a => a.CreatedAt).Take(500).ToListAsync();
    }
}
