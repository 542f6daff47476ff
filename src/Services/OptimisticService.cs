/*
 * Updates detached entities under optimistic concurrency by copying each stored row's RowVersion
 * onto the incoming entity before handing it to the repository. A single update reads an untracked
 * copy by id. A range update loads tracked copies of all distinct ids, rejects the whole batch if
 * any id is absent, then aligns versions.
 */
using CalbeTia.Dal.Entities;
using CalbeTia.Dal.Repository;
using CalbeTia.OpResults;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace CalbeTia.Dal.Services
{
    public class OptimisticService<TKey, TEntity> : GenericService<TKey, TEntity>
        where TEntity : OptimisticEntity<TKey>
    {
        public OptimisticService(IGenericRepository<TKey, TEntity> repo) : base(repo)
        {
        }

        public override async Task<OpResult<TEntity>> UpdateForNotTrackedAsync(TEntity entity, bool saveChanges = true)
        {
            var existed = await Repository.GetByIdAsNoTrackingAsync(entity.Id);
            // With no stored row for the id, the update is skipped and a not-found result is
            // returned.
            if (existed == null) return new NotFoundOpResult<TEntity>();
            //客户端传来的entity，需要把被修改的原始版本号设置给RowVersion，
            //这样在底层执行更新的时候自动加上RowVersion比较，不一样就更新失败返回0。
            entity.RowVersion = existed.RowVersion;
            await Repository.UpdateAsync(entity, saveChanges);
            return new SucceededOpResult<TEntity>(entity);
        }

        public override async Task<OpResult<IEnumerable<TEntity>>> UpdateRangeForNotTrackedAsync(IEnumerable<TEntity> entities, bool saveChanges = true)
        {
            // Distinct makes duplicate inputs query each id once, e.g. ids 1,1,2 become 1,2.
            var ids = entities.Select(e => e.Id).Distinct().ToArray();
            //不能使用“离线-Attact-UpdateRangeAsync”模式了，那样"离线"的entities不能同步到"追踪"的shared对象
            //因为二者对象完全无关，会导致Attact产生ArgumentException:instance is already being trackeding
            var existence = await CheckExistenceAsTrackedAsync(ids, e => ids.Contains(e.Id));
            // Any missing id fails the whole batch before anything is updated, and the message
            // joins every missing id with commas.
            if (existence.ExistedOnlyInInputs.Count() > 0)
                return new FailedOpResult<IEnumerable<TEntity>>($"{string.Join(",", existence.ExistedOnlyInInputs)}在数据库中不存在！");
            //必须把entities里版本号和shared里对应的最新数据"对齐"，然后调用Repo的更新方法，进行版本校验。
            foreach (var e in entities)
            {
                if (existence.Shared.TryGetValue(e.Id, out var shared))
                {
                    e.RowVersion = shared.RowVersion;
                }
            }
            await Repository.UpdateRangeAsync(entities, saveChanges);
            // The result wraps the caller's own instances, now carrying the stored versions.
            return new SucceededOpResult<IEnumerable<TEntity>>(entities);
        }
    }
}
