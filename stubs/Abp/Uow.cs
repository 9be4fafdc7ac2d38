// Stand-in for Volo.Abp.Uow (not served by the registry). A unit of work owns the DbContexts made
// inside it: its changes are saved when it completes and dropped when it fails or is disposed
// uncompleted; OnCompleted handlers run after completion; requiresNew gives it its own DbContexts.
using System.Data;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Uow;

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface)]
public class UnitOfWorkAttribute : Attribute
{
}

public class UnitOfWorkFailedEventArgs : EventArgs
{
    public IUnitOfWork UnitOfWork { get; }
    public Exception? Exception { get; }

    public UnitOfWorkFailedEventArgs(IUnitOfWork unitOfWork, Exception? exception)
    {
        UnitOfWork = unitOfWork;
        Exception = exception;
    }
}

public interface IUnitOfWork : IDisposable
{
    bool IsCompleted { get; }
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
    IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false, IsolationLevel? isolationLevel = null, int? timeout = null);
}

public class UnitOfWorkManager : IUnitOfWorkManager, ISingletonDependency
{
    private static readonly AsyncLocal<UnitOfWork?> Ambient = new();

    public IUnitOfWork? Current => Ambient.Value;

    public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false, IsolationLevel? isolationLevel = null, int? timeout = null)
    {
        var outer = Ambient.Value;
        if (!requiresNew && outer != null)
        {
            return new ChildUnitOfWork(outer);
        }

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

    public bool IsCompleted { get; private set; }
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
            Failed?.Invoke(this, new UnitOfWorkFailedEventArgs(this, Exception));
        }
        foreach (var dbContext in DbContexts.Values)
        {
            dbContext.Dispose();
        }
    }
}

/// <summary>Joins the ambient unit of work: completing or disposing it leaves the outer one to decide.</summary>
public class ChildUnitOfWork : IUnitOfWork
{
    private readonly IUnitOfWork Parent;

    public ChildUnitOfWork(IUnitOfWork parent)
    {
        Parent = parent;
    }

    public bool IsCompleted => Parent.IsCompleted;

    public event EventHandler<UnitOfWorkFailedEventArgs> Failed
    {
        add => Parent.Failed += value;
        remove => Parent.Failed -= value;
    }

    public void OnCompleted(Func<Task> handler) => Parent.OnCompleted(handler);
    public Task SaveChangesAsync(CancellationToken cancellationToken = default) => Parent.SaveChangesAsync(cancellationToken);
    public Task CompleteAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task RollbackAsync(CancellationToken cancellationToken = default) => Parent.RollbackAsync(cancellationToken);
    public TDbContext GetOrCreateDbContext<TDbContext>(IServiceProvider serviceProvider) where TDbContext : DbContext => Parent.GetOrCreateDbContext<TDbContext>(serviceProvider);

    public void Dispose()
    {
    }
}
