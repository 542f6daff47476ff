/*
 * A generic service layer over an entity repository. Each write method forwards to the repository,
 * passing saveChanges through, and wraps the outcome in an OpResult (succeeded, not found or
 * failed) instead of validating data. The "tracked" variants hand the given entities straight to
 * the repository. The "not tracked" variants first confirm in the database that the keys exist.
 * For ranges, that check runs through CheckExistenceAsTrackedAsync or
 * CheckExistenceAsNoTrackingAsync, which load matching rows into a dictionary keyed by Id.
 * CheckExistenceInMemory then splits the keys into input-only, database-only and shared sets,
 * while the read and paging methods simply forward to the repository.
 */
using CalbeTia.Dal.Entities;
using CalbeTia.Dal.Repository;
using CalbeTia.OpResults;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace CalbeTia.Dal.Services
{
    /// <summary>
    /// 再封装一层，控制服务层调用，使得服务层符合事务一致性要求，也可将特定服务的常用方法封装。
    /// </summary>
    /// <typeparam name="TKey">主键类型</typeparam>
    /// <typeparam name="TEntity">主体类型</typeparam>
    public class GenericService<TKey, TEntity> where TEntity : GenericEntity<TKey>
    {
        //service可以选择性的实现仓储方法，避免无意义的请求拓传。也能起到过滤作用。
        //另外，当系统更纯粹时，按需进行解耦时，service可以方便的直接可以替换成grpc调用。系统可以直接扩展成微服务架构
        //基类的protected是为了让继承类能访问到，但不想继承类的外部使用类。如果控制的不严格，可能会违背事务的一致性。
        protected IGenericRepository<TKey, TEntity> Repository { get; }

        /// <summary>
        /// Repository is assigned only here; derived services reach it through the protected
        /// property.
        /// </summary>
        public GenericService(IGenericRepository<TKey, TEntity> repo)
        {
            this.Repository = repo;
        }

        public virtual async Task<OpResult<TEntity>> AddAsync(TEntity entity, bool saveChanges = true)
        {
            // The null check runs before the repository is touched, so a null entity causes no
            // repository work.
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            // The result wraps the object the repository returns, not necessarily the instance
            // passed in.
            var added = await this.Repository.AddAsync(entity, saveChanges);
            //service不做数据完整性校验的设计
            return new SucceededOpResult<TEntity>(added);
        }

        public virtual async Task<OpResult<IEnumerable<TEntity>>> AddRangeAsync(IEnumerable<TEntity> entities, bool saveChanges = true)
        {
            if (entities == null)
            {
                throw new ArgumentNullException(nameof(entities));
            }

            // Unlike AddAsync, whatever the repository returns is ignored and the caller's own
            // sequence is wrapped in the result.
            await this.Repository.AddRangeAsync(entities, saveChanges);
            //service不做数据完整性校验的设计
            return new SucceededOpResult<IEnumerable<TEntity>>(entities);
        }

        public virtual async Task<OpResult<TEntity>> DeleteForNotTrakedAsync(TKey id, bool saveChanges = true)
        {
            //如果是不追踪导航属性的情况,需要先查找对应的数据库实体。 因为对EF Core来讲，更新一个没有追踪的实体等于重新插入一个已经存在的实体
            var entity = await Repository.GetByIdAsync(id);
            // A missing id returns NotFoundOpResult rather than throwing, and nothing is deleted.
            if (entity == null)
            {
                //实体不存在
                return new NotFoundOpResult<TEntity>();
            }
            else
            {
                // The instance deleted is the one loaded by GetByIdAsync, not a caller-built
                // object with the same key.
                await Repository.DeleteAsync(entity, saveChanges);
                //service不做数据完整性校验的设计
                return new SucceededOpResult<TEntity>(entity);
            }
        }

        /// <summary>
        /// There is no null or existence check, so the caller must pass an entity the context
        /// already holds.
        /// </summary>
        public virtual async Task<OpResult<TEntity>> DeleteForTrackedAsync(TEntity entity, bool saveChanges = true)
        {
            await Repository.DeleteAsync(entity, saveChanges);
            //service不做数据完整性校验的设计
            //返回追踪的对象，让调用者可以直接使用
            return new SucceededOpResult<TEntity>(entity);
        }

        public virtual async Task<OpResult<IEnumerable<TEntity>>> DeleteRangeForNotTrackedAsync(TKey[] ids, bool saveChanges = true)
        {
            // The filter is built from the same ids array, so only the requested rows are loaded
            // and ExistedOnlyInDB stays empty here. Null or duplicate ids make
            // CheckExistenceInMemory throw ArgumentException.
            var existence = await CheckExistenceAsTrackedAsync(ids, e => ids.Contains(e.Id));
            // The delete is all-or-nothing. For ids [1,2,5] with only rows 1 and 2 stored,
            // ExistedOnlyInInputs is [5], the failure message names 5, and neither 1 nor 2 is
            // deleted.
            if (existence.ExistedOnlyInInputs.Count() > 0)
            {
                return new FailedOpResult<IEnumerable<TEntity>>($"{string.Join<TKey>(",", existence.ExistedOnlyInInputs)}在数据库中不存在！");
            }

            // The delete uses the tracked instances loaded by the existence check, and the result
            // returns those same instances.
            await this.Repository.DeleteRangeAsync(existence.Shared.Values, saveChanges);
            //service不做数据完整性校验的设计
            //返回追踪的对象，让调用者可以直接使用
            return new SucceededOpResult<IEnumerable<TEntity>>(existence.Shared.Values);
        }

        public virtual async Task<OpResult<IEnumerable<TEntity>>> DeleteRangeForTrackedAsync(IEnumerable<TEntity> entities, bool saveChanges = true)
        {
            await this.Repository.DeleteRangeAsync(entities, saveChanges);
            //service不做数据完整性校验的设计
            //返回追踪的对象，让调用者可以直接使用
            return new SucceededOpResult<IEnumerable<TEntity>>(entities);
        }

        /// <summary>
        /// entity.Id is read without a null check, so a null entity fails here.
        /// </summary>
        public virtual async Task<OpResult<TEntity>> UpdateForNotTrackedAsync(TEntity entity, bool saveChanges = true)
        {
            //如果是不追踪导航属性的情况,需要先查找对应的数据库实体。 因为对EF Core来讲，更新一个没有追踪的实体等于重新插入一个已经存在的实体
            var existed = await Repository.GetByIdAsNoTrackingAsync(entity.Id);
            // The lookup uses no tracking so the loaded copy is not attached alongside the
            // caller's instance with the same key, which EF Core refuses to track twice.
            if (existed == null)
            {
                //实体不存在
                return new NotFoundOpResult<TEntity>();
            }
            // The caller's instance is updated, not existed, so the caller's values are the ones
            // written.
            await Repository.UpdateAsync(entity, saveChanges);

            //service不做数据完整性校验的设计
            return new SucceededOpResult<TEntity>(entity);
        }

        public virtual async Task<OpResult<TEntity>> UpdateForTrackedAsync(TEntity entity, bool saveChanges = true)
        {
            await Repository.UpdateAsync(entity, saveChanges);
            //service不做数据完整性校验的设计
            return new SucceededOpResult<TEntity>(entity);
        }

        public virtual async Task<OpResult<IEnumerable<TEntity>>> UpdateRangeForNotTrackedAsync(IEnumerable<TEntity> entities, bool saveChanges = true)
        {
            // ToDictionary throws on duplicate or null Ids before any query runs, so duplicate
            // inputs fail here rather than in CheckExistenceInMemory.
            var inputs = entities.ToDictionary(e => e.Id);
            var inputIds = inputs.Keys.ToArray();
            // The no-tracking check keeps the loaded rows from clashing with the caller's
            // instances when they are updated.
            var existence = await CheckExistenceAsNoTrackingAsync(inputIds, e=>inputIds.Contains(e.Id));
            if (existence.ExistedOnlyInInputs.Count() > 0)
            {
                return new FailedOpResult<IEnumerable<TEntity>>($"{string.Join<TKey>(",", existence.ExistedOnlyInInputs)}在数据库中不存在！"); 
            }
            // Each shared row is mapped back to the caller's object through inputs[e.Id]. Because
            // any missing id already returned a failure, every input is updated: for ids 3 and 4,
            // both found, the two caller objects are passed on.
            await this.Repository.UpdateRangeAsync(existence.Shared.Values.Select(e=>inputs[e.Id]), saveChanges);

            // The caller's original sequence is returned, not the loaded rows.
            return new SucceededOpResult<IEnumerable<TEntity>>(entities);
        }      

        public virtual async Task<OpResult<IEnumerable<TEntity>>> UpdateRangeForTrackedAsync(IEnumerable<TEntity> entities, bool saveChanges = true)
        {
            await this.Repository.UpdateRangeAsync(entities, saveChanges);
            //service不做数据完整性校验的设计
            return new SucceededOpResult<IEnumerable<TEntity>>(entities);
        }

        public virtual async Task<int> SaveChangesAsync() {

            return await this.Repository.SaveChangesAsync();
        }

        #region 将Repository常用的方法简单再封装，举例示意，如无需要，建议不用这么封装，降低添加功能的代码量。直接调用Respository的方法要更方便。

        public virtual async Task<TEntity> GetByIdAsync(TKey Id) {

            return await this.Repository.GetByIdAsync(Id);
        }

        public virtual async Task<TEntity> GetByIdAsNoTrackingAsync(TKey Id)
        {
            return await this.Repository.GetByIdAsNoTrackingAsync(Id);
        }
        
        /// <summary>
        /// This delegates to the virtual GetByIdAsync, so an override of that method also changes
        /// this one.
        /// </summary>
        [Obsolete("please Use GetByIdAsync() instead")] 
        public virtual async Task<TEntity> GetAsync(TKey id) {

            return await GetByIdAsync(id); 
        }

        /// <summary>
        /// The query is returned unexecuted, and callers can compose it further before it hits the
        /// database.
        /// </summary>
        public IQueryable<TEntity> Query(ISpecification<TEntity> spec) { 
        
            return this.Repository.Query(spec);
        }

        public async Task<IReadOnlyList<TEntity>> ListAsync(ISpecification<TEntity> spec) {
            return await Repository.ListAsync(spec);
        }

        public virtual async Task<IReadOnlyList<TEntity>> ListAllAsync()
        {
            return await this.Repository.ListAsync(new Specification<TEntity>(null));
        }

        /// <summary>
        /// 此方法用于分页加载方法,通常用于AJAX局部加载列表的情形
        /// </summary>
        /// <param name="countSpec"></param>
        /// <param name="pageSpec"></param>
        /// <returns></returns>
        public virtual async Task<(int total, IReadOnlyList<TEntity> items)> LoadPageAsNoTrackingAsync(ISpecification<TEntity> countSpec, ISpecification<TEntity> pageSpec) {
            // Count and page are two separate queries, so the total and the items can disagree if
            // rows change in between. No AsNoTracking is applied here; tracking follows what the
            // repository does with each spec.
            int total = await CountAsync(countSpec); //先查数据总量 
            var items = await ListAsync(pageSpec);//再查本页数据 
            return (total, items); //返回结果
        }

        /// <summary>
        /// 此方法用于分页加载方法,通常用于AJAX局部加载列表的情形
        /// </summary>
        /// <param name="spec"></param>
        /// <param name="page"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public virtual async Task<(int total, IReadOnlyList<TEntity> items)> LoadPageAsNoTrackingAsync(ISpecification<TEntity> spec, int page, int size)
        {
            int total = await CountAsync(spec); //先查数据总量 
            // The count uses the whole spec, but the paging spec copies only spec.Criteria from it
            // before paging is applied.
            var pagingSpec = new Specification<TEntity>(spec.Criteria).ApplyPaging(new Pagination(page, size));
            var items = await ListAsync(pagingSpec);//再查本页数据 
            return (total, items); //返回结果
        }

        /// <summary>
        /// 此方法用于分页加载方法,通常用于AJAX局部加载列表的情形
        /// </summary>
        /// <param name="spec"></param>
        /// <returns></returns>
        [Obsolete("Method1 is deprecated, please use LoadAsync instead.")]
        public virtual async Task<IReadOnlyList<TEntity>> PageByAsync(ISpecification<TEntity> spec)
        {
            // This is identical to ListAsync; any paging comes only from what the spec itself
            // carries.
            return await this.ListAsync(spec);
        }

        /// <summary>
        /// 此方法用于统计符合条件的实体数量
        /// </summary>
        /// <param name="spec"></param>
        /// <returns></returns>
        public virtual async Task<int> CountAsync (ISpecification<TEntity> spec)
        {
            return await this.Repository.CountAsync(spec);
        }

        /// <summary>
        /// 此方法用于获取第一个实体对象。
        /// </summary>
        /// <param name="spec"></param>
        /// <returns></returns>
        public virtual async Task<TEntity> FirstAsync(ISpecification<TEntity> spec)
        {
            return await Repository.FirstAsync(spec);
        }

        /// <summary>
        /// 此方法用于获取第一个实体对象，如果不存在返回null。
        /// </summary>
        /// <param name="spec"></param>
        /// <returns></returns>
        public virtual async Task<TEntity> FirstOrDefaultAsync(ISpecification<TEntity> spec) {

            return await Repository.FirstOrDefaultAsync(spec);
        }

        #endregion

        /// <summary>
        /// ExistedOnlyInInputs is a lazy Except query that is re-evaluated on each enumeration,
        /// while the two dictionaries are built once. Together the three sets cover the distinct
        /// inputs plus the loaded rows, with no key in more than one set.
        /// </summary>
        public class Existence
        {
            //输入Id是数据库不存在的
            public IEnumerable<TKey> ExistedOnlyInInputs { get; set; }
            //数据库存在但未在输入中的
            public IDictionary<TKey, TEntity> ExistedOnlyInDB { get; set; }
            //二者均存在的
            public IDictionary<TKey, TEntity> Shared { get; set; }
        }

        /// <summary>
        /// EF Core追踪时，跟踪查找，返回输入存在于数据库存在及不存在的情况，利用这些没有交集的两个集合以及并集，可以进行不同的处理
        /// </summary>
        /// <param name="inputIds"></param>
        /// <returns></returns>
        public virtual async Task<Existence> CheckExistenceAsTrackedAsync(TKey[] inputIds, Expression<Func<TEntity, bool>> filter)
        {
            // The filter, not inputIds, decides which rows are loaded. Rows it matches outside the
            // inputs land in ExistedOnlyInDB, and they come back tracked.
            var existsInDB = await this.Repository.Query(new Specification<TEntity>(filter))                                                  
                                                  .ToDictionaryAsync(i=>i.Id);
            
            return CheckExistenceInMemory(inputIds, existsInDB);
        }

        public Existence CheckExistenceInMemory(TKey[] inputIds, Dictionary<TKey, TEntity>  existsInDB) {

            //当输入存在null时,由于TKey不一定是数值类型，所以先用Equals(null)判断是否为null,如果==null可能不起作用
            var inputs = inputIds.Where(i => !object.Equals(i, null)).Distinct();
            // Nulls are removed and duplicates collapsed, then the count is compared with the
            // array length. For [1,1,2] the distinct count is 2, which is less than 3, so it
            // throws.
            if (inputs.Count() < inputIds.Length)
            {
                throw new ArgumentException("inputIds中不可含有空元素！且不可重复！");
            }          
            // Except uses default equality against the loaded keys and stays deferred until
            // enumerated.
            var existedOnlyInInput = inputs.Except(existsInDB.Keys);
           
            // Each loaded row scans the inputs with TKey's Equals, so the cost grows with rows
            // times inputs.
            var existedOnlyInDB = existsInDB.Values.Where(existed => !inputs.Any(i => i.Equals(existed.Id))).ToDictionary(t => t.Id);
            var shared = existsInDB.Values.Where(existed => inputs.Any(i => i.Equals(existed.Id))).ToDictionary(t => t.Id);

            return new Existence()
            {
                ExistedOnlyInDB = existedOnlyInDB,
                Shared = shared,
                ExistedOnlyInInputs = existedOnlyInInput
            };
        }

        /// <summary>
        /// EF Core不追踪时，不跟踪查找，返回输入存在于数据库存在及不存在的情况，利用这些没有交集的两个集合以及并集，可以进行不同的处理
        /// </summary>
        /// <param name="inputIds"></param>
        /// <returns></returns>
        public virtual async Task<Existence>  CheckExistenceAsNoTrackingAsync(TKey[] inputIds, Expression<Func<TEntity, bool>> filter)
        {            
            // This matches the tracked check except for AsNoTracking, so the rows in Shared and
            // ExistedOnlyInDB are not attached to the context.
            var existsInDB = await this.Repository.Query(new Specification<TEntity>(filter))
                                                  .AsNoTracking()
                                                  .ToDictionaryAsync(i => i.Id);

            return CheckExistenceInMemory(inputIds, existsInDB);

        }
    }
}
