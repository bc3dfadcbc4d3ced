/*
 * Builds Oracle text for the same nine stock-position totals as VasMySql: allocated, picked and
 * put-away quantities of assembly, disassembly and value-added orders at a location, LPN, case and
 * lot. Each method escapes its four values, fills them into a fixed template with string.Format,
 * and returns the SQL without running it. Apart from whitespace, the templates differ from
 * VasMySql's only in the ID column. Here the order id passes through utl_raw.cast_to_raw and then
 * utl_raw.cast_to_nvarchar2. The escaping rule also differs, and the class holds no state.
 */
using System;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.ExecuteSql
{
    /// <summary>
    /// VAS增值Oracle类
    /// </summary>
    public class VasOracle : IVasSql
    {

        /// <summary>
        /// Only doubles single quotes, because an Oracle string literal treats a backslash as an
        /// ordinary character; for example, O'Brien becomes O''Brien. A null value stays null and
        /// string.Format writes it as an empty string, giving column = ''. Oracle treats '' as
        /// NULL, so that comparison matches no row.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("'", "''");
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
            // cast_to_raw takes the bytes of ASSEMBLY_ID, and cast_to_nvarchar2 reads those same
            // bytes as NVARCHAR2 without changing them, so ID comes back typed NVARCHAR2. Grouping
            // stays on the plain ASSEMBLY_ID, which Oracle accepts because the selected expression
            // is built only from that grouped column.
            return string.Format(@"SELECT '组装' AS TYPE_NAME
                                            ,utl_raw.cast_to_nvarchar2(utl_raw.cast_to_raw(ASSEMBLY_ID)) AS ID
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
            // Picks are matched on TO_LOC, TO_LPN_ID and TO_CASE_ID rather than on LOC, LPN_ID and
            // CASE_ID as in the allocation query. Only rows with PICKED_QTY above zero count.
            return string.Format(@" SELECT '组装' AS TYPE_NAME
                                            ,utl_raw.cast_to_nvarchar2(utl_raw.cast_to_raw(ASSEMBLY_ID)) AS ID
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
            // Status, not quantity, decides which rows count: only ASSEMBLY_PUTAWAY_DETAIL rows
            // with PT_STATUS_SC = 20 at the TO_ position are summed. For example, rows of 2 and 5
            // in that status for one order give QTY 7.
            return string.Format(@"SELECT '组装' AS TYPE_NAME
                                            ,utl_raw.cast_to_nvarchar2(utl_raw.cast_to_raw(ASSEMBLY_ID)) AS ID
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
            // Disassembly allocations at LOC, LPN_ID and CASE_ID, with the same byte-level cast on
            // DISASSEMBLY_ID as the assembly queries. An order with no positive ALLOCATED_QTY here
            // yields no row, not a zero.
            return string.Format(@"SELECT '拆装' AS TYPE_NAME
                                            ,utl_raw.cast_to_nvarchar2(utl_raw.cast_to_raw(DISASSEMBLY_ID)) AS ID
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
            // Sums PICKED_QTY per DISASSEMBLY_ID for rows whose TO_ columns and LOT match the four
            // escaped values.
            return string.Format(@"SELECT '拆装' AS TYPE_NAME
                                            ,utl_raw.cast_to_nvarchar2(utl_raw.cast_to_raw(DISASSEMBLY_ID)) AS ID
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
            // Counts DISASSEMBLY_PUTAWAY_DETAIL rows only when PT_STATUS_SC is 20. The ID cast is
            // applied to the grouped DISASSEMBLY_ID, so grouping compares the stored values.
            return string.Format(@"SELECT '拆装' AS TYPE_NAME
                                            ,utl_raw.cast_to_nvarchar2(utl_raw.cast_to_raw(DISASSEMBLY_ID)) AS ID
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
            // Value-added allocations from VAS_PICK_DETAIL, labelled 增值, so their TYPE_NAME
            // differs from that of the assembly and disassembly queries.
            return string.Format(@"SELECT '增值' AS TYPE_NAME
                                            ,utl_raw.cast_to_nvarchar2(utl_raw.cast_to_raw(VAS_ORDER_ID)) AS ID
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
        /// Same filter as GetVasPickSum in VasMySql: TO_ position and PICKED_QTY above zero. It
        /// gives one row per VAS_ORDER_ID, with its ID cast to NVARCHAR2.
        /// </summary>
        public string GetVasPickSum(string loc, string lpnid, string caseid, string lotid)
        {
            return string.Format(@" SELECT '增值' AS TYPE_NAME
                                            ,utl_raw.cast_to_nvarchar2(utl_raw.cast_to_raw(VAS_ORDER_ID)) AS ID
                                            ,SUM(PICKED_QTY) AS QTY 
                                    FROM VAS_PICK_DETAIL 
                                    WHERE PICKED_QTY > 0 
                                            AND TO_LOC = '{0}' 
                                            AND TO_LPN_ID = '{1}' 
                                            AND TO_CASE_ID = '{2}' 
                                            AND LOT = '{3}'  
                                    GROUP BY VAS_ORDER_ID ", EscapeSqlValue(loc), EscapeSqlValue(lpnid), EscapeSqlValue(caseid), EscapeSqlValue(lotid));
        }
        /// <summary>
        /// Put-away totals for value-added orders. As in the other putaway queries, status 20 is
        /// the only gate, and PUTAWAY_QTY itself is not filtered, unlike in the pick and allocation
        /// queries.
        /// </summary>
        public string GetVasPutawaySum(string loc, string lpnid, string caseid, string lotid)
        {
            return string.Format(@"SELECT '增值' AS TYPE_NAME
                                            ,utl_raw.cast_to_nvarchar2(utl_raw.cast_to_raw(VAS_ORDER_ID)) AS ID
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
