/*
 * Contract the services use to read and write one entity type: writes take saveChanges to defer
 * the commit, reads come tracked or untracked, and an ISpecification drives the query-based reads.
 */
using CalbeTia.Dal.Entities;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CalbeTia.Dal.Repository
{
    /// <summary>
    /// 仓储：services run every read and write through it; saveChanges false leaves a write pending
    /// until SaveChangesAsync.
    /// </summary>
    /// <typeparam name="TKey">主键类型</typeparam>
    /// <typeparam name="TEntity">主体类型</typeparam>
    public interface IGenericRepository<TKey, TEntity> where TEntity : GenericEntity<TKey>
    {
        Task<TEntity> AddAsync(TEntity entity, bool saveChanges = true);

        Task AddRangeAsync(IEnumerable<TEntity> entities, bool saveChanges = true);

        /// <summary>
        /// GetByIdAsync returns null for an absent key.
        /// </summary>
        Task<TEntity> GetByIdAsync(TKey id);

        Task<TEntity> GetByIdAsNoTrackingAsync(TKey id);

        Task DeleteAsync(TEntity entity, bool saveChanges = true);

        Task DeleteRangeAsync(IEnumerable<TEntity> entities, bool saveChanges = true);

        Task UpdateAsync(TEntity entity, bool saveChanges = true);

        Task UpdateRangeAsync(IEnumerable<TEntity> entities, bool saveChanges = true);

        Task<int> SaveChangesAsync();

        /// <summary>
        /// Returns a composed query that has not run yet; the list, count and first reads build on
        /// it.
        /// </summary>
        IQueryable<TEntity> Query(ISpecification<TEntity> spec);

        Task<IReadOnlyList<TEntity>> ListAsync(ISpecification<TEntity> spec);

        Task<int> CountAsync(ISpecification<TEntity> spec);

        /// <summary>
        /// FirstAsync throws when no row matches, while FirstOrDefaultAsync returns null.
        /// </summary>
        Task<TEntity> FirstAsync(ISpecification<TEntity> spec);

        Task<TEntity> FirstOrDefaultAsync(ISpecification<TEntity> spec);
    }
}
