/*
 * Generic data access over one entity set of the payroll EF Core context. Reads run their query at
 * once and return lists or single entities, while add, update and remove calls only stage changes
 * in the context's change tracker. Nothing reaches the database until SaveChangesAsync runs on the
 * same context, as the unit of work below does. Methods are virtual so derived repositories can
 * override them.
 */
using Microsoft.EntityFrameworkCore;
using GalriNex.Domain.Interfaces;
using System.Linq.Expressions;

namespace GalriNex.Infrastructure.Repositories;

public class Repository<T> : IRepository<T> where T : class
{
    protected readonly Data.PayrollDbContext _context;
    protected readonly DbSet<T> _dbSet;

    public Repository(Data.PayrollDbContext context)
    {
        _context = context;
        _dbSet = context.Set<T>();
    }

    /// <summary>
    /// FindAsync looks up by primary key and returns an already tracked instance without a query
    /// when there is one, so the entity's key must be a single int.
    /// </summary>
    public virtual async Task<T?> GetByIdAsync(int id)
    {
        return await _dbSet.FindAsync(id);
    }

    public virtual async Task<IEnumerable<T>> GetAllAsync()
    {
        return await _dbSet.ToListAsync();
    }

    public virtual async Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> predicate)
    {
        return await _dbSet.Where(predicate).ToListAsync();
    }

    public virtual async Task<T?> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate)
    {
        return await _dbSet.FirstOrDefaultAsync(predicate);
    }

    public virtual async Task<T> AddAsync(T entity)
    {
        await _dbSet.AddAsync(entity);
        return entity;
    }

    public virtual async Task AddRangeAsync(IEnumerable<T> entities)
    {
        await _dbSet.AddRangeAsync(entities);
    }

    public virtual void Update(T entity)
    {
        _dbSet.Update(entity);
    }

    public virtual void Remove(T entity)
    {
        _dbSet.Remove(entity);
    }

    public virtual void RemoveRange(IEnumerable<T> entities)
    {
        _dbSet.RemoveRange(entities);
    }

    public virtual async Task<int> CountAsync(Expression<Func<T, bool>>? predicate = null)
    {
        return predicate == null 
            ? await _dbSet.CountAsync() 
            : await _dbSet.CountAsync(predicate);
    }

    public virtual async Task<bool> AnyAsync(Expression<Func<T, bool>> predicate)
    {
        return await _dbSet.AnyAsync(predicate);
    }
}
