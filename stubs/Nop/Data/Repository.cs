// Stand-in for nopCommerce (the host): the data repository (an in-memory list per entity type) and the
// async LINQ helpers nopCommerce gets from linq2db, reachable through "using System.Linq".
using System.Linq.Expressions;
using Nop.Core;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);
        Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);
        Task InsertAsync(TEntity entity);
        Task InsertAsync(IList<TEntity> entities);
        Task UpdateAsync(TEntity entity);
        Task UpdateAsync(IList<TEntity> entities);
        Task DeleteAsync(TEntity entity);
        Task DeleteAsync(IList<TEntity> entities);
        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    }

    /// <summary>In-memory repository: stores the entity references, assigns increasing ids, thread-safe</summary>
    public class Repository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly List<TEntity> _items = new();
        private readonly object _lock = new();
        private int _lastId;

        /// <summary>A snapshot of the rows (queries never see a list that changes under them)</summary>
        public IQueryable<TEntity> Table
        {
            get
            {
                lock (_lock)
                    return _items.ToList().AsQueryable();
            }
        }

        public Task<TEntity> GetByIdAsync(int? id)
        {
            lock (_lock)
                return Task.FromResult(id is > 0 ? _items.FirstOrDefault(e => e.Id == id.Value) : null);
        }

        public Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
        {
            lock (_lock)
            {
                var byId = _items.ToDictionary(e => e.Id);
                IList<TEntity> result = (ids ?? []).Where(byId.ContainsKey).Select(id => byId[id]).ToList();
                return Task.FromResult(result);
            }
        }

        public Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null)
        {
            var query = func == null ? Table : func(Table);
            return Task.FromResult<IList<TEntity>>(query.ToList());
        }

        public Task InsertAsync(TEntity entity) => InsertAsync(new[] { entity ?? throw new ArgumentNullException(nameof(entity)) });
        /// <summary>
        /// nopCommerce's repository publishes an entity-inserted event after inserting unless told
        /// not to; this stub publishes no event here, nor on update or delete, so consumers of
        /// entity events never run.
        /// </summary>
        public Task InsertAsync(IList<TEntity> entities)
        {
            ArgumentNullException.ThrowIfNull(entities);
            lock (_lock)
            {
                foreach (var entity in entities)
                {
                    entity.Id = ++_lastId;
                    _items.Add(entity);
                }
            }

            return Task.CompletedTask;
        }

        public Task UpdateAsync(TEntity entity) => UpdateAsync(new[] { entity ?? throw new ArgumentNullException(nameof(entity)) });
        public Task UpdateAsync(IList<TEntity> entities)
        {
            ArgumentNullException.ThrowIfNull(entities);
            lock (_lock)
            {
                foreach (var entity in entities)
                {
                    //like a SQL update, a row that does not exist is left alone
                    var index = _items.FindIndex(e => e.Id == entity.Id);
                    if (index >= 0)
                        _items[index] = entity;
                }
            }

            return Task.CompletedTask;
        }

        public Task DeleteAsync(TEntity entity) => DeleteAsync(new[] { entity ?? throw new ArgumentNullException(nameof(entity)) });
        /// <summary>
        /// Rows are removed outright whatever the entity; nopCommerce instead marks an entity that
        /// supports soft deletion as Deleted and updates it, so here such rows vanish from Table
        /// and GetByIdAsync.
        /// </summary>
        public Task DeleteAsync(IList<TEntity> entities)
        {
            ArgumentNullException.ThrowIfNull(entities);
            var ids = entities.Select(e => e.Id).ToHashSet();
            lock (_lock)
                _items.RemoveAll(e => ids.Contains(e.Id));

            return Task.CompletedTask;
        }

        public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            var match = predicate.Compile();
            lock (_lock)
                return Task.FromResult(_items.RemoveAll(e => match(e)));
        }
    }
}

namespace System.Linq
{
    /// <summary>Async query helpers (the queries run in memory)</summary>
    public static class AsyncIQueryableExtensions
    {
        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => Task.FromResult(source.ToList());
        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source) => Task.FromResult(source.FirstOrDefault());
        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expressions.Expression<Func<T, bool>> predicate) =>
            Task.FromResult(source.FirstOrDefault(predicate));
        public static Task<bool> AnyAsync<T>(this IQueryable<T> source, Expressions.Expression<Func<T, bool>> predicate) =>
            Task.FromResult(source.Any(predicate));
        public static Task<int> CountAsync<T>(this IQueryable<T> source, Expressions.Expression<Func<T, bool>> predicate) =>
            Task.FromResult(source.Count(predicate));
    }
}
