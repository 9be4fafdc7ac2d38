// Stand-in for Volo.Abp.Uow (not served by the registry). A unit of work owns the DbContexts made
// inside it: its changes are saved when it completes and dropped when it fails or is disposed
// uncompleted; OnCompleted handlers run after completion; each has its own DbContexts (every
// caller asks requiresNew).
using System.Data;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Uow;

/// <summary>
/// This attribute marks nothing in the stub; in ABP, methods under it run inside a unit of work.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface)]
public class UnitOfWorkAttribute : Attribute
{
}

public class UnitOfWorkFailedEventArgs : EventArgs
{
    public Exception? Exception { get; }

    public UnitOfWorkFailedEventArgs(Exception? exception)
    {
        Exception = exception;
    }
}

public interface IUnitOfWork : IDisposable
{
    event EventHandler<UnitOfWorkFailedEventArgs> Failed;
    void OnCompleted(Func<Task> handler);
    Task SaveChangesAsync(CancellationToken cancellationToken = default);
    Task CompleteAsync(CancellationToken cancellationToken = default);
    Task RollbackAsync(CancellationToken cancellationToken = default);
    TDbContext GetOrCreateDbContext<TDbContext>(IServiceProvider serviceProvider) where TDbContext : DbContext;
}

public interface IUnitOfWorkManager
{
    IUnitOfWork? Current { get; }
    IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false, IsolationLevel? isolationLevel = null);
}

public class UnitOfWorkManager : IUnitOfWorkManager, ISingletonDependency
{
    private static readonly AsyncLocal<UnitOfWork?> Ambient = new();

    public IUnitOfWork? Current => Ambient.Value;

    /// <summary>
    /// requiresNew, isTransactional and isolationLevel are ignored, so every call starts a fresh
    /// unit with its own DbContexts and no transaction; ABP joins the current unit unless
    /// requiresNew is set, and opens a transaction when asked.
    /// </summary>
    public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false, IsolationLevel? isolationLevel = null)
    {
        var outer = Ambient.Value;
        var unitOfWork = new UnitOfWork(() => Ambient.Value = outer);
        Ambient.Value = unitOfWork;
        return unitOfWork;
    }
}

public class UnitOfWork : IUnitOfWork
{
    private readonly Dictionary<Type, DbContext> DbContexts = new();
    private readonly List<Func<Task>> CompletedHandlers = new();
    private readonly Action RestoreOuter;
    private Exception? Exception;
    private bool IsDisposed;

    private bool IsCompleted;
    public event EventHandler<UnitOfWorkFailedEventArgs>? Failed;

    public UnitOfWork(Action restoreOuter)
    {
        RestoreOuter = restoreOuter;
    }

    public TDbContext GetOrCreateDbContext<TDbContext>(IServiceProvider serviceProvider) where TDbContext : DbContext
    {
        if (!DbContexts.TryGetValue(typeof(TDbContext), out var dbContext))
        {
            dbContext = Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<TDbContext>(serviceProvider);
            DbContexts[typeof(TDbContext)] = dbContext;
        }
        return (TDbContext)dbContext;
    }

    public void OnCompleted(Func<Task> handler) => CompletedHandlers.Add(handler);

    public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        foreach (var dbContext in DbContexts.Values.ToList())
        {
            await dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        if (IsCompleted)
        {
            return;
        }
        try
        {
            await SaveChangesAsync(cancellationToken);
            IsCompleted = true;
        }
        catch (Exception ex)
        {
            Exception = ex;
            throw;
        }
        foreach (var handler in CompletedHandlers)
        {
            await handler();
        }
    }

    public Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        foreach (var dbContext in DbContexts.Values)
        {
            dbContext.ChangeTracker.Clear();
        }
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }
        IsDisposed = true;
        RestoreOuter();
        if (!IsCompleted || Exception != null)
        {
            Failed?.Invoke(this, new UnitOfWorkFailedEventArgs(Exception));
        }
        foreach (var dbContext in DbContexts.Values)
        {
            dbContext.Dispose();
        }
    }
}
