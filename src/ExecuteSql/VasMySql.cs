/*
 * Builds MySQL text for queries that total the quantities held by assembly, disassembly and
 * value-added orders at one stock position, given by location, LPN, case and lot. Each public
 * method passes its four values through EscapeSqlValue, fills them into a fixed template with
 * string.Format, and returns the SQL text without running it. Every query yields the same three
 * columns, one row per order: a literal type label, the order id as ID, and the summed quantity as
 * QTY. Allocation queries match LOC, LPN_ID and CASE_ID, while pick and putaway queries match the
 * TO_ columns.
 */
using System;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.ExecuteSql
{
     /// <summary>
    /// VAS增值SQL主类
    /// </summary>
    public class VasMySql : IVasSql
    {
        CrudRepositoryBase _crud;
        /// <summary>
        /// 注入仓储实现类
        /// </summary>
        /// <param name="crud"></param>
        public VasMySql(CrudRepositoryBase crud)
        {
            _crud = crud;
        }

        /// <summary>
        /// Doubles each backslash and then each single quote, so a value stays inside its quoted
        /// literal; for example, O'B\x becomes O''B\\x. A null value stays null, and string.Format
        /// writes a null argument as an empty string, so that filter becomes column = ''.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 组装已分配量
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="lpnid"></param>
        /// <param name="caseid"></param>
        /// <param name="lotid"></param>
        /// <returns></returns>
        public string GetAssemblyAllocationSum(string loc, string lpnid, string caseid, string lotid)
        {
            // Matches LOC, LPN_ID, CASE_ID and LOT, and skips rows whose ALLOCATED_QTY is not
            // above zero. For example, two rows for order A with 4 and 6 give one row ('组装', A,
            // 10). An order with no such rows gives no row at all rather than a zero.
            return string.Format(@"SELECT '组装' AS TYPE_NAME
                                            ,ASSEMBLY_ID AS ID
                                            ,SUM(ALLOCATED_QTY) AS QTY
                                    FROM ASSEMBLY_PICK_DETAIL
                                    WHERE ALLOCATED_QTY > 0

                                            AND LOC = '{0}'
                                            AND LPN_ID = '{1}'
                                            AND CASE_ID = '{2}'
                                            AND LOT = '{3}'
                                    GROUP BY ASSEMBLY_ID ", EscapeSqlValue(loc), EscapeSqlValue(lpnid), EscapeSqlValue(caseid), EscapeSqlValue(lotid));
        }

        /// <summary>
        /// 组装已拣货量
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="lpnid"></param>
        /// <param name="caseid"></param>
        /// <param name="lotid"></param>
        /// <returns></returns>
        public string GetAssemblyPickSum(string loc, string lpnid, string caseid, string lotid)
        {
            // Unlike the allocation query, this one matches TO_LOC, TO_LPN_ID and TO_CASE_ID
            // instead of LOC, LPN_ID and CASE_ID. LOT has no TO_ form and is matched as is, and
            // only rows with PICKED_QTY above zero count.
            return string.Format(@" SELECT '组装' AS TYPE_NAME
                                            ,ASSEMBLY_ID AS ID
                                            ,SUM(PICKED_QTY) AS QTY 
                                    FROM ASSEMBLY_PICK_DETAIL 
                                    WHERE PICKED_QTY > 0 
                                            AND TO_LOC = '{0}' 
                                            AND TO_LPN_ID = '{1}' 
                                            AND TO_CASE_ID = '{2}' 
                                            AND LOT = '{3}'  
                                    GROUP BY ASSEMBLY_ID ", EscapeSqlValue(loc), EscapeSqlValue(lpnid), EscapeSqlValue(caseid), EscapeSqlValue(lotid));
        }
        /// <summary>
        /// 组装上架的量
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="lpnid"></param>
        /// <param name="caseid"></param>
        /// <param name="lotid"></param>
        /// <returns></returns>
        public string GetAssemblyPutawaySum(string loc, string lpnid, string caseid, string lotid)
        {
            // Filters on PT_STATUS_SC = 20 instead of a positive quantity, so a putaway row counts
            // only in that status, whatever its PUTAWAY_QTY. Rows in any other status add nothing.
            return string.Format(@"SELECT '组装' AS TYPE_NAME
                                            ,ASSEMBLY_ID AS ID
                                            ,SUM(PUTAWAY_QTY) AS QTY
                                    FROM ASSEMBLY_PUTAWAY_DETAIL 
                                    WHERE PT_STATUS_SC = 20
                                            AND TO_LOC = '{0}' 
                                            AND TO_LPN_ID = '{1}' 
                                            AND TO_CASE_ID = '{2}' 
                                            AND LOT = '{3}'  
                                    GROUP BY ASSEMBLY_ID ", EscapeSqlValue(loc), EscapeSqlValue(lpnid), EscapeSqlValue(caseid), EscapeSqlValue(lotid));
        }
        /// <summary>
        /// 拆装已分配量
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="lpnid"></param>
        /// <param name="caseid"></param>
        /// <param name="lotid"></param>
        /// <returns></returns>
        public string GetDisassemblyAllocationSum(string loc, string lpnid, string caseid, string lotid)
        {
            // Same shape as the assembly allocation query, but read from DISASSEMBLY_PICK_DETAIL,
            // grouped by DISASSEMBLY_ID, and labelled 拆装 so its rows differ in TYPE_NAME.
            return string.Format(@"SELECT '拆装' AS TYPE_NAME
                                            ,DISASSEMBLY_ID AS ID
                                            ,SUM(ALLOCATED_QTY) AS QTY 
                                    FROM DISASSEMBLY_PICK_DETAIL 
                                    WHERE ALLOCATED_QTY > 0 
                                            AND LOC = '{0}' 
                                            AND LPN_ID = '{1}' 
                                            AND CASE_ID = '{2}' 
                                            AND LOT = '{3}'  
                                    GROUP BY DISASSEMBLY_ID ", EscapeSqlValue(loc), EscapeSqlValue(lpnid), EscapeSqlValue(caseid), EscapeSqlValue(lotid));
        }
        /// <summary>
        /// 拆装已拣货
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="lpnid"></param>
        /// <param name="caseid"></param>
        /// <param name="lotid"></param>
        /// <returns></returns>
        public string GetDisassemblyPickSum(string loc, string lpnid, string caseid, string lotid)
        {
            // Pick totals for disassembly orders, matched on the TO_ columns and on PICKED_QTY
            // above zero, like GetAssemblyPickSum.
            return string.Format(@"SELECT '拆装' AS TYPE_NAME
                                            ,DISASSEMBLY_ID AS ID
                                            ,SUM(PICKED_QTY) AS QTY 
                                    FROM DISASSEMBLY_PICK_DETAIL 
                                    WHERE PICKED_QTY > 0 
                                            AND TO_LOC = '{0}' 
                                            AND TO_LPN_ID = '{1}' 
                                            AND TO_CASE_ID = '{2}' 
                                            AND LOT = '{3}'  
                                    GROUP BY DISASSEMBLY_ID ", EscapeSqlValue(loc), EscapeSqlValue(lpnid), EscapeSqlValue(caseid), EscapeSqlValue(lotid));
        }
        /// <summary>
        /// 拆装已上架
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="lpnid"></param>
        /// <param name="caseid"></param>
        /// <param name="lotid"></param>
        /// <returns></returns>
        public string GetDisassemblyPutawaySum(string loc, string lpnid, string caseid, string lotid)
        {
            // Sums only putaway rows with PT_STATUS_SC = 20 at the TO_ position, giving one row
            // per disassembly order.
            return string.Format(@"SELECT '拆装' AS TYPE_NAME
                                            ,DISASSEMBLY_ID AS ID
                                            ,SUM(PUTAWAY_QTY) AS QTY
                                    FROM DISASSEMBLY_PUTAWAY_DETAIL 
                                    WHERE PT_STATUS_SC = 20
                                            AND TO_LOC = '{0}' 
                                            AND TO_LPN_ID = '{1}' 
                                            AND TO_CASE_ID = '{2}' 
                                            AND LOT = '{3}'  
                                    GROUP BY DISASSEMBLY_ID ", EscapeSqlValue(loc), EscapeSqlValue(lpnid), EscapeSqlValue(caseid), EscapeSqlValue(lotid));
        }
        /// <summary>
        /// 增值已分配
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="lpnid"></param>
        /// <param name="caseid"></param>
        /// <param name="lotid"></param>
        /// <returns></returns>
        public string GetVasAllocationSum(string loc, string lpnid, string caseid, string lotid)
        {
            // Value-added counterpart of the allocation queries. It takes VAS_PICK_DETAIL rows
            // with ALLOCATED_QTY above zero at LOC, LPN_ID and CASE_ID and returns one row per
            // VAS_ORDER_ID, labelled 增值.
            return string.Format(
        @" SELECT '增值' AS TYPE_NAME
                      ,VAS_ORDER_ID AS ID
                      ,SUM(ALLOCATED_QTY) AS QTY
                    FROM VAS_PICK_DETAIL
                    WHERE ALLOCATED_QTY > 0
                            AND LOC = '{0}'
                            AND LPN_ID = '{1}'
                            AND CASE_ID = '{2}'
                            AND LOT = '{3}'
                    GROUP BY VAS_ORDER_ID ", EscapeSqlValue(loc), EscapeSqlValue(lpnid), EscapeSqlValue(caseid), EscapeSqlValue(lotid));
        }
        /// <summary>
        /// Totals PICKED_QTY per VAS_ORDER_ID for rows matched on the TO_ columns. The WHERE clause
        /// leaves out rows whose picked quantity is zero, negative or NULL.
        /// </summary>
        public string GetVasPickSum(string loc, string lpnid, string caseid, string lotid)
        {
            return string.Format(@" SELECT '增值' AS TYPE_NAME
                                            ,VAS_ORDER_ID AS ID
                                            ,SUM(PICKED_QTY) AS QTY 
                                    FROM VAS_PICK_DETAIL 
                                    WHERE PICKED_QTY > 0 
                                            AND TO_LOC = '{0}' 
                                            AND TO_LPN_ID = '{1}' 
                                            AND TO_CASE_ID = '{2}' 
                                            AND LOT = '{3}'  
                                    GROUP BY VAS_ORDER_ID  ", EscapeSqlValue(loc), EscapeSqlValue(lpnid), EscapeSqlValue(caseid), EscapeSqlValue(lotid));
        }
        /// <summary>
        /// Totals PUTAWAY_QTY per VAS_ORDER_ID from VAS_PUTAWAY_DETAIL, counting only rows whose
        /// PT_STATUS_SC is 20 at the TO_ position. For example, two matching rows of 3 and 5 for
        /// one order give one row with QTY 8.
        /// </summary>
        public string GetVasPutawaySum(string loc, string lpnid, string caseid, string lotid)
        {
            return string.Format(@" SELECT '增值' AS TYPE_NAME
                                            ,VAS_ORDER_ID AS ID
                                            ,SUM(PUTAWAY_QTY) AS QTY
                                    FROM VAS_PUTAWAY_DETAIL 
                                    WHERE PT_STATUS_SC = 20
                                            AND TO_LOC = '{0}' 
                                            AND TO_LPN_ID = '{1}' 
                                            AND TO_CASE_ID = '{2}' 
                                            AND LOT = '{3}'  
                                    GROUP BY VAS_ORDER_ID ", EscapeSqlValue(loc), EscapeSqlValue(lpnid), EscapeSqlValue(caseid), EscapeSqlValue(lotid));
        }
    }
}
