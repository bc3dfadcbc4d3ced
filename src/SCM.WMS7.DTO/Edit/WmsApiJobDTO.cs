/*
 * Carries a row limit, a sort field and where-clause text. MAX_COUNT reads 0 when it is not set.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class WmsApiJobDTO
    {
        public int MAX_COUNT { get; set; }
        public string SORT_FIELD { get; set; }
        public string SQL_WHERE { get; set; }
    }
}
