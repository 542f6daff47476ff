/*
 * Implements IGenericRepository over the DbContext the caller hands in, and resolves the entity
 * set from it on each use. Every write marks the change tracker and saves only when saveChanges is
 * true, so several writes made with false are committed together by one call to the public
 * SaveChangesAsync. Reads go through Find or tracking queries, which return tracked entities, or
 * through AsNoTracking, which returns detached copies. Query composes Criteria and paging, and the
 * list, count and first reads run on top of it.
 */
using CalbeTia.Dal.Entities;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CalbeTia.Dal.Repository
{
    /// <summary>
    /// 仓储的EF Core实现，基于调用者的DbContext；saveChanges为false时，更改留在context中，直到SaveChangesAsync。
    /// </summary>
    /// <typeparam name="TKey">主键类型</typeparam>
    /// <typeparam name="TEntity">主体类型</typeparam>
    public class GenericRepository<TKey, TEntity> : IGenericRepository<TKey, TEntity> where TEntity : GenericEntity<TKey>
    {
        protected DbContext Context { get; }

        protected DbSet<TEntity> Set => this.Context.Set<TEntity>();

        public GenericRepository(DbContext context)
        {
            this.Context = context;
        }

        public virtual async Task<TEntity> AddAsync(TEntity entity, bool saveChanges = true)
        {
            await this.Set.AddAsync(entity);
            await this.SaveChangesAsync(saveChanges);
            return entity;
        }

        public virtual async Task AddRangeAsync(IEnumerable<TEntity> entities, bool saveChanges = true)
        {
            await this.Set.AddRangeAsync(entities);
            await this.SaveChangesAsync(saveChanges);
        }

        public virtual async Task<TEntity> GetByIdAsync(TKey id)
        {
            // FindAsync returns an instance the context already tracks without querying, otherwise
            // loads and tracks the row; an absent key gives null.
            return await this.Set.FindAsync(id);
        }

        public virtual async Task<TEntity> GetByIdAsNoTrackingAsync(TKey id)
        {
            // Always queries the store and leaves the result detached, so later edits to it are
            // not saved unless it is passed to an update.
            return await this.Set.AsNoTracking().FirstOrDefaultAsync(e => e.Id.Equals(id));
        }

        public virtual async Task DeleteAsync(TEntity entity, bool saveChanges = true)
        {
            // A detached entity is attached and marked Deleted; the row goes only when changes are
            // saved.
            this.Set.Remove(entity);
            await this.SaveChangesAsync(saveChanges);
        }

        public virtual async Task DeleteRangeAsync(IEnumerable<TEntity> entities, bool saveChanges = true)
        {
            this.Set.RemoveRange(entities);
            await this.SaveChangesAsync(saveChanges);
        }

        public virtual async Task UpdateAsync(TEntity entity, bool saveChanges = true)
        {
            this.MarkUpdated(entity);
            await this.SaveChangesAsync(saveChanges);
        }

        public virtual async Task UpdateRangeAsync(IEnumerable<TEntity> entities, bool saveChanges = true)
        {
            foreach (var entity in entities)
            {
                this.MarkUpdated(entity);
            }
            // One save for the whole range, so the updates are written together by a single
            // SaveChanges.
            await this.SaveChangesAsync(saveChanges);
        }

        public virtual async Task<int> SaveChangesAsync()
        {
            // Returns the number of rows written by all pending changes, e.g. 3 for one insert,
            // one update and one delete.
            return await this.Context.SaveChangesAsync();
        }

        public virtual IQueryable<TEntity> Query(ISpecification<TEntity> spec)
        {
            IQueryable<TEntity> query = this.Set;
            if (spec.Criteria != null)
            {
                query = query.Where(spec.Criteria);
            }
            // Applied after Criteria and with no ordering of its own: PageNum 1 with PageSize 2
            // skips 2 matching rows and takes the next 2, in the order the store returns them.
            if (spec.Pagination != null)
            {
                //PageNum从0开始
                query = query.Skip(spec.Pagination.PageNum * spec.Pagination.PageSize).Take(spec.Pagination.PageSize);
            }
            return query;
        }

        public virtual async Task<IReadOnlyList<TEntity>> ListAsync(ISpecification<TEntity> spec)
        {
            return await this.Query(spec).AsNoTracking().ToListAsync();
        }

        public virtual async Task<int> CountAsync(ISpecification<TEntity> spec)
        {
            return await this.Query(spec).CountAsync();
        }

        public virtual async Task<TEntity> FirstAsync(ISpecification<TEntity> spec)
        {
            // Throws when nothing matches, unlike FirstOrDefaultAsync, which gives null.
            return await this.Query(spec).FirstAsync();
        }

        public virtual async Task<TEntity> FirstOrDefaultAsync(ISpecification<TEntity> spec)
        {
            return await this.Query(spec).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Where the context already tracks another instance with the same key, the given values are
        /// copied onto it (attaching would throw), and that entry keeps the RowVersion it was loaded
        /// with; otherwise the given entity is marked updated.
        /// </summary>
        private void MarkUpdated(TEntity entity)
        {
            var tracked = this.Set.Local.FindEntry(entity.Id);
            // The else branch takes both an untracked entity and one that already is the tracked
            // instance; in either case Update marks it modified.
            if (tracked != null && !ReferenceEquals(tracked.Entity, entity))
            {
                tracked.CurrentValues.SetValues(entity);
            }
            else
            {
                this.Set.Update(entity);
            }
        }

        private async Task SaveChangesAsync(bool saveChanges)
        {
            // With false nothing is written, and the change stays pending in the context for a
            // later save.
            if (saveChanges)
            {
                await this.Context.SaveChangesAsync();
            }
        }
    }
}
