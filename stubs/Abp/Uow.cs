// Stand-in for ABP Framework (Volo.Abp.Uow): the ambient unit of work. It owns the DbContexts created inside it, saves them
// on completion (committing when transactional) and then runs the on-completed actions (distributed events).
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;

namespace Volo.Abp.Uow
{
    public interface IUnitOfWork : IDisposable
    {
        DbContext GetDbContext(Type dbContextType);
        Task SaveChangesAsync(CancellationToken cancellationToken = default);
        Task CompleteAsync(CancellationToken cancellationToken = default);
        void OnCompleted(Func<Task> handler);
    }

    public interface IUnitOfWorkManager
    {
        IUnitOfWork Current { get; }
        IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false);
    }

    public class UnitOfWorkManager(IServiceProvider serviceProvider) : IUnitOfWorkManager, ISingletonDependency
    {
        private static readonly AsyncLocal<UnitOfWork> Ambient = new();

        public static IUnitOfWork CurrentUnitOfWork => Ambient.Value;

        public IUnitOfWork Current => Ambient.Value;

        public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false)
        {
            if (!requiresNew && Ambient.Value != null)
            {
                return new ChildUnitOfWork(Ambient.Value);
            }
            var uow = new UnitOfWork(serviceProvider, isTransactional, Ambient.Value, outer => Ambient.Value = outer);
            Ambient.Value = uow;
            return uow;
        }
    }

    public class UnitOfWork(IServiceProvider serviceProvider, bool isTransactional, UnitOfWork outer, Action<UnitOfWork> restore) : IUnitOfWork
    {
        private readonly Dictionary<Type, DbContext> _dbContexts = new();
        private readonly List<IDbContextTransaction> _transactions = new();
        private readonly List<Func<Task>> _completedHandlers = new();
        private bool _disposed;

        public DbContext GetDbContext(Type dbContextType)
        {
            if (!_dbContexts.TryGetValue(dbContextType, out var dbContext))
            {
                dbContext = (DbContext)ActivatorUtilities.CreateInstance(serviceProvider, dbContextType);
                if (dbContext is IAbpEfCoreDbContext abpDbContext)
                {
                    abpDbContext.Initialize(serviceProvider);
                }
                if (isTransactional)
                {
                    _transactions.Add(dbContext.Database.BeginTransaction());
                }
                _dbContexts[dbContextType] = dbContext;
            }
            return dbContext;
        }

        public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            foreach (var dbContext in _dbContexts.Values.ToList())
            {
                await dbContext.SaveChangesAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Nothing stops a second call here, which saves again and reruns every on-completed
        /// handler, while ABP's unit of work throws when completion is requested twice.
        /// </summary>
        public async Task CompleteAsync(CancellationToken cancellationToken = default)
        {
            await SaveChangesAsync(cancellationToken);
            foreach (var transaction in _transactions)
            {
                await transaction.CommitAsync(cancellationToken);
            }
            _transactions.Clear();
            foreach (var handler in _completedHandlers.ToList())
            {
                await handler();
            }
        }

        public void OnCompleted(Func<Task> handler) => _completedHandlers.Add(handler);

        /// <summary>
        /// Disposing a unit of work that was never completed only drops its unsaved changes and
        /// uncommitted transactions here, while ABP's unit of work also raises its Failed event in
        /// that case.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            foreach (var transaction in _transactions)
            {
                transaction.Dispose();
            }
            foreach (var dbContext in _dbContexts.Values)
            {
                dbContext.Dispose();
            }
            restore(outer);
        }
    }

    /// <summary>What Begin() gives inside another unit of work: the outer one does the work.</summary>
    public class ChildUnitOfWork(IUnitOfWork parent) : IUnitOfWork
    {
        public DbContext GetDbContext(Type dbContextType) => parent.GetDbContext(dbContextType);

        public Task SaveChangesAsync(CancellationToken cancellationToken = default) => parent.SaveChangesAsync(cancellationToken);

        public Task CompleteAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        public void OnCompleted(Func<Task> handler) => parent.OnCompleted(handler);

        public void Dispose() { }
    }
}
