namespace CalbeTia.Dal.Entities
{
    /// <summary>
    /// Entity deleted softly: a delete sets IsDeleted and keeps the row.
    /// </summary>
    /// <typeparam name="TKey">主键类型</typeparam>
    public abstract class FutureBaseEntity<TKey> : OptimisticEntity<TKey>
    {
        public bool IsDeleted { get; set; }
    }
}
