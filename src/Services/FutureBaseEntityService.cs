/*
 * Provides add and soft-delete operations for entities that carry an IsDeleted flag. Adding clears
 * the flag. Deleting sets the flag and saves it through Repository.UpdateAsync or
 * UpdateRangeAsync, so no row is physically removed. The not-tracked variants load entities by id
 * first, while the tracked variants work on entities the caller already holds. saveChanges is
 * passed straight to the repository; when it is false, the caller must save the context later.
 * Every outcome is wrapped in an OpResult subtype.
 */
using CalbeTia.OpResults;
using System.Threading.Tasks;
using System.Collections.Generic;
using CalbeTia.Dal.Repository;
using Microsoft.Extensions.Options;
using System.Linq.Expressions;
using System.Linq;
using System;
using CalbeTia.Dal.Entities;
using System.ComponentModel.DataAnnotations;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace CalbeTia.Dal.Services
{
    /// <summary>
    /// 增删改查的泛型服务
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    public class FutureBaseEntityService<TKey,TEntity>:OptimisticService<TKey,TEntity> where TEntity : FutureBaseEntity<TKey>
    {
        #region 构造函数
        public FutureBaseEntityService(IGenericRepository<TKey, TEntity> repo) : base(repo)
        {



        }
        #endregion

        #region 操作

        #region 增

        #region add
        /// <summary>
        /// 添加实体
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="saveChanges"></param>
        /// <returns></returns>
        public async override Task<OpResult<TEntity>> AddAsync(TEntity entity, bool saveChanges = true)
        {
            // A null entity returns a failure before the repository is reached.
            if (entity is null)
            {

                return new FailedOpResult<TEntity>("entity不可为NULL");
            }

            //将删除标记设置为false
            entity.IsDeleted = false;


            // The result wraps the entity returned by the repository, not the argument that was
            // passed in.
            var res = await Repository.AddAsync(entity, saveChanges);
            return new SucceededOpResult<TEntity>(res);

          

        }
        #endregion

        #endregion

        #region 删

        #region 删除实体 - delete
        /// <summary>
        /// 删除实体
        /// </summary>
        /// <param name="id"></param>
        /// <param name="saveChanges"></param>
        /// <returns></returns>
          public async override Task<OpResult<TEntity>> DeleteForNotTrakedAsync(TKey id, bool saveChanges = true)
        {

            // A missing id yields NotFoundOpResult rather than a failure, and no update is issued.
            var entity = await Repository.GetByIdAsNoTrackingAsync(id);
            OpResult<TEntity>? opRes;

            if (entity == null)
            {
                opRes = new NotFoundOpResult<TEntity>();

            }
            else
            {
                entity.IsDeleted = true;

                // The entity was loaded without tracking, so marking it deleted only takes effect
                // through this update call.
                await Repository.UpdateAsync(entity, saveChanges);

                opRes = new SucceededOpResult<TEntity>(entity);
               
            }


            return opRes;


            

        }


        public async override Task<OpResult<TEntity>> DeleteForTrackedAsync(TEntity entity, bool saveChanges = true)
        {

            //将逻辑删除设置为true
            entity.IsDeleted = true;

            //这里的entity是Repository EF context的，直接进行savechanges
            await Repository.UpdateAsync(entity, saveChanges);

            return new SucceededOpResult<TEntity>(entity);

        }
        #endregion

        #region 删除范围 - Delete Range
        public async override Task<OpResult<IEnumerable<TEntity>>> DeleteRangeForNotTrackedAsync(TKey[] ids, bool saveChanges = true)
        {
            #region 判断存在性和存在性分类

            // Shared holds the entities found for the ids, and ExistedOnlyInInputs holds the ids
            // with no match. For example, ids [1,2,3] where 3 is absent gives Shared {1,2} and
            // ExistedOnlyInInputs {3}.
            var checkRes = await CheckExistenceAsTrackedAsync(ids, e => ids.Contains(e.Id));



            // One unmatched id rejects the whole batch before any flag is changed. In the example
            // above, the message starts with "3".
            if (checkRes.ExistedOnlyInInputs.Count() > 0)
            {
                return new FailedOpResult<IEnumerable<TEntity>>(string.Join(",", checkRes.ExistedOnlyInInputs) + "在数据库中不存在！");
            }

            #endregion

            foreach (var entity in checkRes.Shared.Values)
            {

                entity.IsDeleted = true;

            }

            //在这已经标记为删除了，但是上面查询返回的结果saveChanges也会保存更改
            await Repository.UpdateRangeAsync(checkRes.Shared.Values, saveChanges);



            //返回成功删除的实体
            return new SucceededOpResult<IEnumerable<TEntity>>(checkRes.Shared.Values);

        }



        /// <summary>
        /// The method returns the same sequence it was given, after setting each item's flag.
        /// </summary>
        public async override Task<OpResult<IEnumerable<TEntity>>> DeleteRangeForTrackedAsync(IEnumerable<TEntity> entities, bool saveChanges = true)
        {
            foreach (var entity in entities)
            {

                entity.IsDeleted = true;
            }

            //这里是Tracked的，所以查询完之后不用saveChange，这样可以减少数据库开销（因为不保存也不影响整个conetext的change检测）
            //到外部save change就可以了
            await Repository.UpdateRangeAsync(entities, saveChanges);

            return new SucceededOpResult<IEnumerable<TEntity>>(entities);
        }
        #endregion

        #endregion

        #endregion
    }
}
