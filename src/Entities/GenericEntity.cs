namespace CalbeTia.Dal.Entities
{
    /// <summary>
    /// Base of every entity handled by the generic services; Id is its key.
    /// </summary>
    /// <typeparam name="TKey">主键类型</typeparam>
    public abstract class GenericEntity<TKey>
    {
        public TKey Id { get; set; }
    }
}
