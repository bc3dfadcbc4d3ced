/*
 * Holds one incremental query that lists receipt lines with putaway rows still at status 10 and
 * sourced from QC history marked OK. These come oldest first, after the {0} timestamp, up to {2}
 * rows.
 */
namespace SCM.WMS7.Service.Common
{
    public class velvemexSqlSql
    {
        public velvemexSqlSql()
        {

        }
        //增量
        public static string VELVEMEX_SEARCH_RECEIPTID_PUTAWAY = @"SELECT A.RECEIPT_ID,A.LINE_ID FROM PUTAWAY_DETAIL AS A 
        JOIN QC_DETAIL_HISTORY AS B ON A.FROM_TABLE = 'QC_DETAIL_HISTORY' AND A.FROM_GUID = B.GUID
        WHERE  A.PT_STATUS_SC = 10 AND B.QC_RESULT_SC = 'OK' AND (B.UDF10 NOT IN ('1','2') OR B.UDF10 IS NULL) AND A.CREATED_DATE > '{0}' {1} ORDER BY A.CREATED_DATE ASC LIMIT {2}";
    }
}
