/*
 * Reads a pack quantity out of a list of pack details, and builds read-only reports of which
 * documents are holding stock at a given position. Both public queries run each input through
 * ReplaceSQLInject, choose a branch from the search type string, and join several SELECT
 * statements with UNION ALL. Each SELECT covers one kind of document and sums its quantity per
 * document id. The combined text runs once through a CrudRepository of InvQueryShow resolved from
 * the Unity work context, and every row holds a type label, a document id and a quantity. An
 * unrecognised search type skips every branch and returns an empty list, and no state is kept
 * between calls.
 */
using Dapper;
using MySqlConnector;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.WorkContextCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.ExceptionXml;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Common;
using SCM.WMS7.Cost;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryConditions.Query;
using SCM.WMS7.DTO.ReportView;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.ApiReference;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.GW;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Query;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 库存信息查询服务类
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 库存信息接收处理
                #region 数据处理
                #endregion

        /// <summary>
        /// Returns the PACK_QTY of the pack detail whose PACK_LEVEL equals packLevel, or 0 when
        /// there is none.
        /// </summary>
        private decimal GetPackQty(List<pack_detail> packDetails, string packLevel)
        {
            // A null or empty list returns 0 instead of throwing, so callers can pass whatever
            // they loaded without checking it first.
            if (packDetails == null || packDetails.Count == 0)
            {
                return 0;
            }
            // Only the first detail at the requested level counts, and later duplicates are
            // ignored. For example, with details EA:1 and CS:12 and packLevel "CS", the result is
            // 12.
            var packdetail = packDetails.FirstOrDefault(m => m.PACK_LEVEL == packLevel);
            if (packdetail != null)
            {
                // PACK_QTY is nullable, and GetValueOrDefault turns a null quantity into 0.
                return packdetail.PACK_QTY.GetValueOrDefault();
            }
            // A missing level gives the same 0 as an empty list, so a caller cannot tell "no such
            // level" apart from a zero quantity.
            return 0;
        }
        #endregion

        #region 查询库存被分配,拣选或上架的单据列表
        /// <summary>
        /// 查询库存被分配,拣选或上架的单据列表
        /// </summary>
        /// <param name="loc">货位</param>
        /// <param name="lpnid">托盘ID</param>
        /// <param name="caseid">箱号ID</param>
        /// <param name="lotid">批次属性ID</param>
        /// <param name="serachtype">查询类型Allocation,Pick,Putaway</param>
        /// <returns></returns>
        public List<InvQueryShow> GetInvQueryInfo(string loc, string lpnid, string caseid, string lotid, string serachtype)
        {
            // Every value goes through ReplaceSQLInject before string formatting places it between
            // single quotes in the SQL text below.
            loc = loc.ReplaceSQLInject();
            lpnid = lpnid.ReplaceSQLInject();
            caseid = caseid.ReplaceSQLInject();
            // lotid is the only input checked for null here. A null lotid skips ReplaceSQLInject
            // and reaches the formatted SQL as null.
            lotid = lotid == null ? null : lotid.ReplaceSQLInject();
            // Both the repository and the SQL fragment provider come from this one work context.
            IWmsWorkContext workContext = UnityTool.GetUnityContainer();
            var ilvRepository = workContext.Resolve<CrudRepository<InvQueryShow>>();
            // IVasSql is resolved under the name that GetDatabaseType returns. The assembly,
            // disassembly and value-added fragments appended below therefore come from whichever
            // implementation is registered for that database type.
            var sql = workContext.Resolve<IVasSql>(CommonMethod.GetDatabaseType(workContext));
            // This stays empty, and is returned unchanged, when serachtype matches none of the
            // three exact, case-sensitive names. serachtype itself must not be null.
            List<InvQueryShow> ilvList = new List<InvQueryShow>();
            if (serachtype.Equals("Allocation"))
            {
                // The Allocation branch sums quantity still reserved at the source LOC, LPN_ID,
                // CASE_ID and LOT. It covers move and transfer lines with status 10 and shipping
                // pick lines with ALLOCATED_QTY above zero. For example, two move lines for one
                // MOVE_ID with quantities 3 and 5 produce a single '移动' row with QTY 8.
                StringBuilder sbSql = new StringBuilder();
                //查询非库存快照数据
                sbSql.AppendFormat(@"SELECT '移动' AS TYPE_NAME
                                            , MOVE_ID AS ID
                                            , SUM(MOVE_QTY) AS QTY 
                                     FROM INV_MOVE_PICK_DETAIL 
                                     WHERE MOVE_STATUS_SC = '10' 
                                            AND LOC = '{0}' 
                                            AND LPN_ID = '{1}' 
                                            AND CASE_ID = '{2}' 
                                            AND LOT = '{3}' 
                                    GROUP BY MOVE_ID ", loc, lpnid, caseid, lotid);
                // AppendFormat adds no line break, so the trailing space after each GROUP BY
                // column is what keeps "UNION ALL" from running into that column name.
                sbSql.AppendLine("UNION ALL");
                sbSql.AppendFormat(@"SELECT '转移' AS TYPE_NAME
                                            , TRANSFER_ID AS ID
                                            , SUM(TRANSFER_QTY) AS QTY 
                                     FROM INV_TRANSFER_PICK_DETAIL 
                                     WHERE TRANSFER_STATUS_SC = '10' 
                                            AND LOC = '{0}' 
                                            AND LPN_ID = '{1}' 
                                            AND CASE_ID = '{2}' 
                                            AND LOT = '{3}' 
                                    GROUP BY TRANSFER_ID ", loc, lpnid, caseid, lotid);
                sbSql.AppendLine("UNION ALL");
                sbSql.AppendFormat(@"SELECT '出库' AS TYPE_NAME
                                            ,SHIPPING_ORDER_ID AS ID
                                            ,SUM(ALLOCATED_QTY) AS QTY 
                                    FROM SHIPPING_PICK_DETAIL 
                                    WHERE ALLOCATED_QTY > 0
                                            AND LOC = '{0}' 
                                            AND LPN_ID = '{1}' 
                                            AND CASE_ID = '{2}' 
                                            AND LOT = '{3}'  
                                    GROUP BY SHIPPING_ORDER_ID ", loc, lpnid, caseid, lotid);
                sbSql.AppendLine("UNION ALL");
                // Ownership-transfer lines with status 10 are labelled '货权转移'. Their sum is
                // grouped per OTRANSFER_ID like the other sources.
                sbSql.AppendFormat(@"SELECT '货权转移' AS TYPE_NAME
                                            ,OTRANSFER_ID AS ID
                                            ,SUM(OTRANSFER_QTY) AS QTY 
                                    FROM inv_otransfer_opick_detail 
                                    WHERE OTRANSFER_STATUS_SC = 10 
                                            AND LOC = '{0}' 
                                            AND LPN_ID = '{1}' 
                                            AND CASE_ID = '{2}' 
                                            AND LOT = '{3}'  
                                    GROUP BY OTRANSFER_ID ", loc, lpnid, caseid, lotid);
                // Each IVasSql fragment gets the same four values and must return the same three
                // columns in the same order as the SELECTs above. Otherwise the UNION ALL cannot
                // be combined.
                sbSql.AppendLine(" UNION ALL ");
                sbSql.AppendLine(sql.GetAssemblyAllocationSum(loc, lpnid, caseid, lotid));
                sbSql.AppendLine(" UNION ALL ");
                sbSql.AppendLine(sql.GetDisassemblyAllocationSum(loc, lpnid, caseid, lotid));
                sbSql.AppendLine(" UNION ALL ");
                sbSql.AppendLine(sql.GetVasAllocationSum(loc, lpnid, caseid, lotid));
                // The whole union runs in one call, and the result has one row per document per
                // source.
                ilvList = ilvRepository.SqlQuery(sbSql.ToString());
            }
            else if (serachtype.Equals("Pick"))
            {
                // The Pick branch matches the destination columns TO_LOC, TO_LPN_ID and
                // TO_CASE_ID, while the lot is still matched on LOT. It sums PICKED_QTY, the
                // quantity already picked onto this position.
                StringBuilder sbSql = new StringBuilder();
                sbSql.AppendFormat(@"SELECT '出库' AS TYPE_NAME
                                            ,SHIPPING_ORDER_ID AS ID
                                            ,SUM(PICKED_QTY) AS QTY 
                                    FROM SHIPPING_PICK_DETAIL 
                                    WHERE PICKED_QTY > 0
                                            AND TO_LOC = '{0}' 
                                            AND TO_LPN_ID = '{1}' 
                                            AND TO_CASE_ID = '{2}' 
                                            AND LOT = '{3}'  
                                    GROUP BY SHIPPING_ORDER_ID ", loc, lpnid, caseid, lotid);
                sbSql.AppendLine(" UNION ALL ");
                // Assembly, disassembly and value-added picks come from IVasSql, in the same way
                // as in the Allocation branch.
                sbSql.AppendLine(sql.GetAssemblyPickSum(loc, lpnid, caseid, lotid));
                sbSql.AppendLine(" UNION ALL ");
                sbSql.AppendLine(sql.GetDisassemblyPickSum(loc, lpnid, caseid, lotid));
                sbSql.AppendLine(" UNION ALL ");
                sbSql.AppendLine(sql.GetVasPickSum(loc, lpnid, caseid, lotid));
                ilvList = ilvRepository.SqlQuery(sbSql.ToString());
            }
            else if (serachtype.Equals("Putaway"))
            {
                StringBuilder sbSql = new StringBuilder();
                // The Putaway branch counts putaway task lines with status 20 whose destination
                // matches. Here the lot is matched on TO_LOT, and rows are grouped per RECEIPT_ID
                // under the label '入库'.
                sbSql.AppendFormat(@"SELECT '入库' AS TYPE_NAME
                                            ,RECEIPT_ID AS ID
                                            ,SUM(PUTAWAY_QTY) AS QTY 
                                    FROM PUTAWAY_TASK_DETAIL 
                                    WHERE PT_STATUS_SC = 20
                                        AND TO_LOC = '{0}' 
                                        AND TO_LPN_ID = '{1}' 
                                        AND TO_CASE_ID = '{2}' 
                                        AND TO_LOT = '{3}' 
                                    GROUP BY RECEIPT_ID ", loc, lpnid, caseid, lotid);
                sbSql.AppendLine(" UNION ALL ");
                // The putaway fragments follow the same column contract as the other IVasSql
                // fragments.
                sbSql.AppendLine(sql.GetAssemblyPutawaySum(loc, lpnid, caseid, lotid));
                sbSql.AppendLine(" UNION ALL ");
                sbSql.AppendLine(sql.GetDisassemblyPutawaySum(loc, lpnid, caseid, lotid));
                sbSql.AppendLine(" UNION ALL ");
                sbSql.AppendLine(sql.GetVasPutawaySum(loc, lpnid, caseid, lotid));
                ilvList = ilvRepository.SqlQuery(sbSql.ToString());
            }
            // The result holds whichever branch ran, or the empty list from the start of the
            // method.
            return ilvList;
        }

        /// <summary>
        /// 查询库存被分配,拣选或上架的单据列表（卡号）
        /// </summary>
        /// <param name="loc">货位</param>
        /// <param name="ownerid">货主</param>
        /// <param name="skuid">商品ID</param>
        /// <param name="cardid">卡号ID</param>
        /// <param name="receiptid">入库单号</param>
        /// <param name="serachtype">查询类型Allocation,Pick</param>
        /// <returns></returns>
        public List<InvQueryShow> GetInvQueryInfoByCard(string loc, string ownerid, string skuid, string cardid, string receiptid, string serachtype)
        {
            // In this version every input is passed straight to ReplaceSQLInject, and none of them
            // is checked for null first.
            loc = loc.ReplaceSQLInject();
            ownerid = ownerid.ReplaceSQLInject();
            skuid = skuid.ReplaceSQLInject();
            cardid = cardid.ReplaceSQLInject();
            receiptid = receiptid.ReplaceSQLInject();
            IWmsWorkContext workContext = UnityTool.GetUnityContainer();
            // Only the repository is resolved. This method writes all its SQL inline and does not
            // use IVasSql.
            var ilvRepository = workContext.Resolve<CrudRepository<InvQueryShow>>();
            List<InvQueryShow> ilvList = new List<InvQueryShow>();
            // Same exact-match rule as above: only "Allocation" and "Pick" are handled here.
            if (serachtype.Equals("Allocation"))
            {
                StringBuilder sbSql = new StringBuilder();
                // Each source joins LOT_ATTRIBUTE on LOT, so the card id (LOT_ATTR15) and the
                // receipt id are read from the lot's attributes rather than from the pick line.
                // Owner and SKU are matched on the pick line. IFNULL turns a missing LOT_ATTR15
                // into an empty string, so such lots are compared with cardid instead of being
                // dropped by a NULL comparison.
                sbSql.AppendFormat(@"SELECT '移动' AS TYPE_NAME
                                            ,MOVE_ID AS ID
                                            ,SUM(MOVE_QTY) AS QTY 
                                    FROM INV_MOVE_PICK_DETAIL AS A 
                                    JOIN LOT_ATTRIBUTE AS B ON A.LOT = B.LOT
                                    WHERE A.MOVE_STATUS_SC = 10  
                                            AND A.LOC = '{0}' 
                                            AND A.OWNER_ID = '{1}' 
                                            AND A.SKU_ID = '{2}' 
                                            AND IFNULL(B.LOT_ATTR15,'') = '{3}' 
                                            AND B.RECEIPT_ID = '{4}'
                                    GROUP BY A.MOVE_ID ", loc, ownerid, skuid, cardid, receiptid);
                sbSql.AppendLine("UNION ALL");
                // Transfer lines use the same status 10 filter as move lines and are summed per
                // TRANSFER_ID.
                sbSql.AppendFormat(@"SELECT '转移' AS TYPE_NAME
                                            ,TRANSFER_ID AS ID
                                            ,SUM(TRANSFER_QTY) AS QTY 
                                    FROM INV_TRANSFER_PICK_DETAIL AS A 
                                    JOIN LOT_ATTRIBUTE AS B ON A.LOT = B.LOT 
                                    WHERE A.TRANSFER_STATUS_SC = 10 
                                            AND A.LOC = '{0}' 
                                            AND A.OWNER_ID = '{1}' 
                                            AND A.SKU_ID = '{2}' 
                                            AND IFNULL(B.LOT_ATTR15,'') = '{3}' 
                                            AND B.RECEIPT_ID = '{4}' 
                                    GROUP BY A.TRANSFER_ID ", loc, ownerid, skuid, cardid, receiptid);
                sbSql.AppendLine("UNION ALL");
                // Shipping lines count only while ALLOCATED_QTY is above zero, so lines with no
                // allocation left add no row.
                sbSql.AppendFormat(@"SELECT '出库' AS TYPE_NAME
                                            ,SHIPPING_ORDER_ID AS ID
                                            ,SUM(ALLOCATED_QTY) AS QTY 
                                    FROM SHIPPING_PICK_DETAIL AS A 
                                    JOIN LOT_ATTRIBUTE AS B ON A.LOT = B.LOT
                                    WHERE A.ALLOCATED_QTY > 0
                                            AND A.LOC = '{0}' 
                                            AND A.OWNER_ID = '{1}' 
                                            AND A.SKU_ID = '{2}' 
                                            AND IFNULL(B.LOT_ATTR15,'') = '{3}' 
                                            AND B.RECEIPT_ID = '{4}' 
                                    GROUP BY A.SHIPPING_ORDER_ID ", loc, ownerid, skuid, cardid, receiptid);
                sbSql.AppendLine("UNION ALL");
                // Ownership-transfer lines are read from INV_OTRANSFER_OPICK_DETAIL with status 10
                // and grouped per OTRANSFER_ID.
                sbSql.AppendFormat(@"SELECT '货权转移' AS TYPE_NAME
                                            ,OTRANSFER_ID AS ID
                                            ,SUM(OTRANSFER_QTY)
                                    FROM INV_OTRANSFER_OPICK_DETAIL AS A 
                                    JOIN LOT_ATTRIBUTE AS B ON A.LOT = B.LOT
                                    WHERE A.OTRANSFER_STATUS_SC = 10 
                                            AND A.LOC = '{0}' 
                                            AND A.OWNER_ID = '{1}' 
                                            AND A.SKU_ID = '{2}' 
                                            AND IFNULL(B.LOT_ATTR15,'') = '{3}' 
                                            AND B.RECEIPT_ID = '{4}'
                                    GROUP BY A.OTRANSFER_ID ", loc, ownerid, skuid, cardid, receiptid);
                sbSql.AppendLine("UNION ALL");
                // Assembly and disassembly allocations are written inline here, filtered on
                // ALLOCATED_QTY above zero. This branch has no value-added source.
                sbSql.AppendFormat(@"SELECT '组装' AS TYPE_NAME
                                            ,ASSEMBLY_ID AS ID
                                            ,SUM(ALLOCATED_QTY) AS QTY 
                                    FROM ASSEMBLY_PICK_DETAIL AS A
                                    JOIN LOT_ATTRIBUTE AS B ON A.LOT = B.LOT
                                    WHERE A.ALLOCATED_QTY > 0 
                                            AND A.LOC = '{0}' 
                                            AND A.OWNER_ID = '{1}' 
                                            AND A.SKU_ID = '{2}' 
                                            AND IFNULL(B.LOT_ATTR15,'') = '{3}' 
                                            AND B.RECEIPT_ID = '{4}'
                                    GROUP BY ASSEMBLY_ID ", loc, ownerid, skuid, cardid, receiptid);
                sbSql.AppendLine("UNION ALL");
                // Disassembly rows are grouped per DISASSEMBLY_ID and labelled '拆装'.
                sbSql.AppendFormat(@"SELECT '拆装' AS TYPE_NAME
                                            ,DISASSEMBLY_ID AS ID
                                            ,SUM(ALLOCATED_QTY) AS QTY 
                                    FROM DISASSEMBLY_PICK_DETAIL AS A
                                    JOIN LOT_ATTRIBUTE AS B ON A.LOT = B.LOT
                                    WHERE A.ALLOCATED_QTY > 0 
                                            AND A.LOC = '{0}' 
                                            AND A.OWNER_ID = '{1}' 
                                            AND A.SKU_ID = '{2}' 
                                            AND IFNULL(B.LOT_ATTR15,'') = '{3}' 
                                            AND B.RECEIPT_ID = '{4}'
                                    GROUP BY DISASSEMBLY_ID ", loc, ownerid, skuid, cardid, receiptid);
                // The six-part union runs in one call. A document shows up once for each source
                // that has matching rows.
                ilvList = ilvRepository.SqlQuery(sbSql.ToString());
            }
            else if (serachtype.Equals("Pick"))
            {
                // The Pick branch by card matches only the destination location TO_LOC, together
                // with owner, SKU, card id and receipt id. Pallet and case are not part of the
                // filter.
                StringBuilder sbSql = new StringBuilder();
                sbSql.AppendFormat(@"SELECT '出库' AS TYPE_NAME
                                            ,SHIPPING_ORDER_ID AS ID
                                            ,SUM(PICKED_QTY) AS QTY 
                                    FROM SHIPPING_PICK_DETAIL AS A 
                                    JOIN LOT_ATTRIBUTE AS B ON A.LOT = B.LOT                   
                                    WHERE A.PICKED_QTY > 0 
                                        AND A.TO_LOC = '{0}' 
                                        AND A.OWNER_ID = '{1}' 
                                        AND A.SKU_ID = '{2}' 
                                        AND IFNULL(B.LOT_ATTR15, '') = '{3}' 
                                        AND B.RECEIPT_ID = '{4}'                  
                                    GROUP BY SHIPPING_ORDER_ID ", loc, ownerid, skuid, cardid, receiptid);
                sbSql.AppendLine("UNION ALL");
                // Assembly picks are summed from PICKED_QTY above zero, with the same
                // lot-attribute join as the shipping source.
                sbSql.AppendFormat(@"SELECT '组装' AS TYPE_NAME
                                            ,ASSEMBLY_ID AS ID
                                            ,SUM(PICKED_QTY) AS QTY 
                                    FROM ASSEMBLY_PICK_DETAIL AS A
                                    JOIN LOT_ATTRIBUTE AS B ON A.LOT = B.LOT    
                                    WHERE PICKED_QTY > 0 
                                            AND A.TO_LOC = '{0}' 
                                            AND A.OWNER_ID = '{1}' 
                                            AND A.SKU_ID = '{2}' 
                                            AND IFNULL(B.LOT_ATTR15, '') = '{3}' 
                                            AND B.RECEIPT_ID = '{4}'
                                    GROUP BY ASSEMBLY_ID ", loc, ownerid, skuid, cardid, receiptid);
                sbSql.AppendLine("UNION ALL");
                // Disassembly picks follow the same filter and are summed per DISASSEMBLY_ID.
                sbSql.AppendFormat(@"SELECT '拆装' AS TYPE_NAME
                                            ,DISASSEMBLY_ID AS ID
                                            ,SUM(PICKED_QTY) AS QTY 
                                    FROM DISASSEMBLY_PICK_DETAIL AS A
                                    JOIN LOT_ATTRIBUTE AS B ON A.LOT = B.LOT    
                                    WHERE PICKED_QTY > 0 
                                            AND A.TO_LOC = '{0}' 
                                            AND A.OWNER_ID = '{1}' 
                                            AND A.SKU_ID = '{2}' 
                                            AND IFNULL(B.LOT_ATTR15, '') = '{3}' 
                                            AND B.RECEIPT_ID = '{4}'
                                    GROUP BY DISASSEMBLY_ID ", loc, ownerid, skuid, cardid, receiptid);
                // The three-part union runs once, and rows come back in the order the database
                // returns them.
                ilvList = ilvRepository.SqlQuery(sbSql.ToString());
            }
            // Any search type other than "Allocation" or "Pick", including "Putaway", returns the
            // empty list.
            return ilvList;
        }
        #endregion
    }
}
