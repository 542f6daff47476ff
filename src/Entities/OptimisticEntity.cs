using System.ComponentModel.DataAnnotations;

namespace CalbeTia.Dal.Entities
{
    /// <summary>
    /// Entity guarded by a row version: EF Core adds the original RowVersion to the WHERE of its
    /// UPDATE, so a row changed by someone else fails the save.
    /// </summary>
    /// <typeparam name="TKey">主键类型</typeparam>
    public abstract class OptimisticEntity<TKey> : GenericEntity<TKey>
    {
        [Timestamp]
        public byte[] RowVersion { get; set; }
    }
}
