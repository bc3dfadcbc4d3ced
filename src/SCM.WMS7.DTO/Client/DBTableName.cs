/*
 * Holds the table name QC_DETAIL_HISTORY as a string constant.
 */
namespace SCM.WMS7.DTO.Client
{
    public static class DBTableName
    {
        public const string QC_DETAIL_HISTORY = "QC_DETAIL_HISTORY";
    }
}
