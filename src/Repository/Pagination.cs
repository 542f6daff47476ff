/*
 * Holds a page index and page size as two settable values; the constructor stores them without any
 * range check.
 */
namespace CalbeTia.Dal.Repository
{
    /// <summary>
    /// 从0开始
    /// </summary>
    public class Pagination
    {
        public Pagination(int pageNum, int pageSize)
        {
            PageNum = pageNum;
            PageSize = pageSize;
        }

        public int PageNum { get; set; }
        public int PageSize { get; set; }
    }
}
