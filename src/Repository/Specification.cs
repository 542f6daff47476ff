using System;
using System.Linq.Expressions;

namespace CalbeTia.Dal.Repository
{
    /// <summary>
    /// What a query selects: rows matching Criteria (null matches every row), and the page set by
    /// ApplyPaging, if any.
    /// </summary>
    public interface ISpecification<TEntity>
    {
        Expression<Func<TEntity, bool>> Criteria { get; }

        Pagination Pagination { get; }
    }

    public class Specification<TEntity> : ISpecification<TEntity>
    {
        public Specification(Expression<Func<TEntity, bool>> criteria)
        {
            this.Criteria = criteria;
        }

        public Expression<Func<TEntity, bool>> Criteria { get; }

        public Pagination Pagination { get; private set; }

        public Specification<TEntity> ApplyPaging(Pagination pagination)
        {
            this.Pagination = pagination;
            return this;
        }
    }
}
