/*
 * Declares one asynchronous save returning an integer, with disposal inherited from IDisposable.
 */
using System;
using System.Threading.Tasks;

namespace GalriNex.Domain.Interfaces;

public interface IUnitOfWork : IDisposable
{
    Task<int> SaveChangesAsync();
}
