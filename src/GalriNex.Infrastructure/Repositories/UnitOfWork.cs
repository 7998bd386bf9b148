/*
 * Commits the changes staged on the payroll context in one save, and disposes that context, which
 * ends its use by any repository sharing it.
 */
using GalriNex.Domain.Interfaces;

namespace GalriNex.Infrastructure.Repositories;

public class UnitOfWork : IUnitOfWork
{
    private readonly Data.PayrollDbContext _context;

    public UnitOfWork(Data.PayrollDbContext context)
    {
        _context = context;
    }

    public async Task<int> SaveChangesAsync()
    {
        return await _context.SaveChangesAsync();
    }

    public void Dispose()
    {
        _context.Dispose();
    }
}
