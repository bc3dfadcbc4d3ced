/*
 * Quality-check summary queries and leftover-material return moves are handled here.
 * SearchQcDetailSummary builds a paged MySQL query from optional filters and then fills in
 * description text from code dictionaries. ReturnWorkOrderNoUseSku assigns the shared _codeDetails
 * field and resolves the order type, owner, matching shipping orders and source location. It then
 * checks each calculated return quantity against inventory and either records a failed SyncResult
 * or hands the item to OnclickMove. SetCheckOrder and CheckScanSku are guards that throw
 * BusinessException on missing or mismatched data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService.ConvertValue;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Wms;
using SCM.WMS7.DTO.CustomsDeclaration.BRINEZO;
using static SCM.WMS7.Service.Common.ApplicationService.ModelExtensions;
using static SCM.WMS7.Service.Common.ApplicationService.DynamicSqlSearchBuilder.SqlBuilder;
using SCM.WMS7.Service.Common.ApplicationService.DynamicSqlSearchBuilder;
using Dapper;
using MySqlConnector;
using SCM.Contract.WMS7.ServiceParameter;
using Quantum.Framework.Json;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    ///  储油项目
    /// </summary>
    public partial class BRINEZOService : AppServiceBase
    {
        /// <summary>
        /// 质检明细单查询
        /// </summary>
        /// <param name="search"></param>
        /// <param name="pageInfo"></param>
        /// <returns></returns>
        public List<QcDetailSummaryQueryDTO> SearchQcDetailSummary(QcDetailSummarySearchDTO search, Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo pageInfo)
        {
            // Each filter adds an "AND ..." clause after "WHERE 1 = 1", so any subset of filters
            // gives valid SQL. Only fixed text is concatenated; the values travel as Dapper-style
            // parameters.
            StringBuilder sb = new StringBuilder("");
            if (search.RECEIPT_DATE.HasValue)
            {
                //入库日期
                sb.AppendLine("AND DATE(r.RECEIPT_DATE) = DATE(@RECEIPT_DATE)");
            }
            if (!string.IsNullOrWhiteSpace(search.CASE_ID))
            {
                //箱号
                sb.AppendLine("AND qd.CASE_ID = @CASE_ID");
            }
            if (!string.IsNullOrWhiteSpace(search.LPN_ID))
            {
                //托盘号
                sb.AppendLine("AND qd.LPN_ID = @LPN_ID");
            }
            if (!string.IsNullOrWhiteSpace(search.VENDOR_ID))
            {
                //供应商
                sb.AppendLine("AND qd.VENDOR_ID = @VENDOR_ID");
            }
            if (!string.IsNullOrWhiteSpace(search.INSPECT_ID))
            {
                //检验单号
                sb.AppendLine("AND ru.R_UDF1 = @INSPECT_ID");
            }

            // When qd.QC_STATUS_SC is 10, the detail's own status and SKU_PROPERTY are used.
            // Otherwise the history row's status is used, and for history status 30 the QC result
            // stands in as the property. Rows are grouped by SKU, lot, vendor, status, result and
            // property, with QC_QTY summed. Because the history join is a LEFT JOIN, a detail with
            // no history gives a NULL sum.
            string sql = $@"
            SELECT  qd.SKU_ID, 
                    qd.SKU_NAME, 
                    sku.SKU_NAME2,
                    qd.EXTERNAL_LOT,
                    qd.VENDOR_ID, 
                    vr.VENDOR_NAME,
                    (CASE WHEN qd.QC_STATUS_SC = 10 THEN qd.QC_STATUS_SC ELSE qdh.STATUS_SC END) AS TEMP_STATUS_SC,
                    qdh.QC_RESULT_SC, 
                    (CASE WHEN qd.QC_STATUS_SC = 10 
                    THEN qd.SKU_PROPERTY
                    ELSE
                    (CASE WHEN qdh.STATUS_SC = 30 THEN qdh.QC_RESULT_SC ELSE qdh.SKU_PROPERTY END)
                    END) AS SKU_PROPERTY,
                    SUM(qdh.QC_QTY) AS QC_SUM_QTY 
            FROM QC_DETAIL qd
            INNER JOIN RECEIPT r ON r.RECEIPT_ID = qd.RECEIPT_ID
            INNER JOIN RECEIPT_UDF ru ON ru.RECEIPT_ID = qd.RECEIPT_ID
            INNER JOIN sku sku ON qd.SKU_ID = sku.SKU_ID AND qd.OWNER_ID = sku.OWNER_ID 
            LEFT JOIN VENDOR vr ON qd.VENDOR_ID = vr.VENDOR_ID
            LEFT JOIN QC_DETAIL_HISTORY qdh ON qd.QC_ID = qdh.QC_ID AND qd.LINE_ID = qdh.QC_LINE_ID
            WHERE 1 = 1 {sb.ToString()}
            GROUP BY    qd.SKU_ID,
                        qd.SKU_NAME, 
                        sku.SKU_NAME2,
                        qd.EXTERNAL_LOT, 
                        qd.VENDOR_ID, 
                        vr.VENDOR_NAME,
                        TEMP_STATUS_SC, 
                        qdh.QC_RESULT_SC, 
                        SKU_PROPERTY
            LIMIT @CurrentPage, @PageSize;
            ";

            // The LIMIT offset is computed from the 1-based page, for example page 3 with PageSize
            // 20 gives offset 40. .Result blocks the calling thread until the async query
            // finishes.
            List<QcDetailSummaryQueryDTO> list = repo.SqlQueryAsync<QcDetailSummaryQueryDTO>(sql, new
            {
                search.RECEIPT_DATE,
                search.CASE_ID,
                search.LPN_ID,
                search.INSPECT_ID,
                search.VENDOR_ID,
                CurrentPage = (pageInfo.CurrentPage - 1) * pageInfo.PageSize,
                pageInfo.PageSize
            }).Result;

            // An empty page is an error here, so asking for a page past the last one throws
            // instead of returning an empty list.
            if (list == null || !list.Any())
            {
                throw new BusinessException($"没有查询到匹配的质检数据");
            }

            //质检状态
            Dictionary<string, string> qcStatusSysCode = (new ConvertSysCode()).GetConvertDictionary("QcStatus");
            //检查结果
            Dictionary<string, string> skuPropertySysCode = (new ConvertAttrCode()).GetConvertDictionary("SkuProperty");

            //获取字典描述的值
            Func<string, Dictionary<string, string>, string> getDicValue = (string key, Dictionary<string, string> dic) =>
            {
                // TryGetValue sets c to null on a miss, so an unknown code leaves its description
                // null rather than empty.
                string c = string.Empty;
                dic.TryGetValue(key, out c);
                return c;
            };

            //重算状态
            list.ForEach(r =>
            {
                // The display status comes from the status computed in SQL, which already reflects
                // the QC_STATUS_SC = 10 rule.
                r.STATUS_SC = r.TEMP_STATUS_SC;

                if (!string.IsNullOrWhiteSpace(r.SKU_PROPERTY))
                {
                    //属性
                    r.SKU_PROPERTY_DESCRIPTION = getDicValue(r.SKU_PROPERTY, skuPropertySysCode);
                }
                // The QC result is described with the same SkuProperty dictionary as SKU_PROPERTY,
                // not with a separate result dictionary.
                if (!string.IsNullOrWhiteSpace(r.QC_RESULT_SC))
                {
                    //检查结果
                    r.QC_RESULT_SC_DESCRIPTION = getDicValue(r.QC_RESULT_SC, skuPropertySysCode);
                }
                if (!string.IsNullOrWhiteSpace(r.STATUS_SC.ToString()))
                {
                    //质检状态
                    r.STATUS_SC_DESCRIPTION = getDicValue(r.STATUS_SC.ToString(), qcStatusSysCode);
                }
            });
            return list;
        }

        /// <summary>
        /// 获取出库订单信息
        /// </summary>
        /// <param name="productline"></param>
        /// <param name="workShift"></param>
        /// <param name="orderDate"></param>
        /// <param name="extOrderId"></param>
        /// <returns></returns>
        private List<shipping_order> GetShippingOrder(string productline, string workShift, DateTime orderDate, List<string> extOrderId)
        {
            // Matching needs the same product line and shift, a non-null REQUEST_SHIP_DATE whose
            // date part equals orderDate's (time ignored), and an external order ID from the given
            // list.
            List<shipping_order> list = repo.GetByQuery<shipping_order>(c => c.PRODUCT_LINE == productline && c.WORK_SHIFT == workShift &&
            c.REQUEST_SHIP_DATE.HasValue && c.REQUEST_SHIP_DATE.Value.Date == orderDate.Date && extOrderId.Contains(c.EXTERNAL_ORDER_ID), true, false);
            // Finding no orders fails the whole call, rather than producing per-item failures.
            if (list.Count == 0)
            {
                throw new BusinessException("未查询到对应的出库订单");
            }
            return list;
        }

        /// <summary>
        /// 查询移动单的源库位
        /// </summary>
        /// <param name="productLine"></param>
        /// <returns></returns>
        private string GetFromLoc(string productLine)
        {
            // The production line is looked up by primary key, and an unknown line yields a null
            // source location that is still passed on to the inventory check and the move.
            production_line production_Line = repo.GetByID<production_line>(new object[] { productLine });
            return production_Line?.PRODUCTION_LOC;
        }

        /// <summary>
        /// 原料余料退回
        /// </summary>
        /// <param name="productline"></param>
        /// <param name="workShift"></param>
        /// <param name="orderDate"></param>
        /// <param name="materialList"></param>
        /// <returns></returns>
        public List<SyncResult> ReturnWorkOrderNoUseSku(string productline, string workShift, DateTime orderDate, List<MaterialReturn> materialList)
        {
            List<SyncResult> result = new List<SyncResult>();
            //查询来生成移动单移动单的单据类型信息
            _codeDetails = GetGdOrderTypeDetail(); 
            // Takes the first order type mapped to this code, or null if none is mapped.
            string OrderType = GetOrderTypeBySysCode(new List<string> { "正常余料退回移动单" }).FirstOrDefault();
            string ownerId = CommonMethod.GetDefaultOwnerIdByUser(_user);

            // Work order IDs are used only for a Contains test, so duplicates do no harm.
            List<string> extOrderId = materialList.Select(c => c.WORK_ORDER_ID).ToList();
            //查询出库
            List<shipping_order> shippings = GetShippingOrder(productline, workShift, orderDate, extOrderId);
            //源库位信息
            string fromloc = GetFromLoc(productline);
            // Iterates the quantities computed by CalculationReturnQty rather than the raw
            // material list.
            foreach (var item in CalculationReturnQty(materialList))
            {
                // Collects the distinct shipping order IDs whose external ID is this item's work
                // order, and these restrict both the inventory check and the move.
                List<string> orders = shippings.Where(c => c.EXTERNAL_ORDER_ID == item.WORK_ORDER_ID).Select(c => c.SHIPPING_ORDER_ID).Distinct().ToList();
                shipping_order shipping_Order = shippings.FirstOrDefault(c => c.EXTERNAL_ORDER_ID == item.WORK_ORDER_ID);

                // Inventory is summed over the matching lot, SKU, owner, case, source location and
                // orders. For example, rows of 5 and 3 give 8, so a RETURN_QTY of 10 is refused.
                decimal invQty = GetInventory(item.EXTERNAL_LOT, item.SKU_ID, ownerId, item.CASE_ID, fromloc, orders).Sum(c => c.INV_QTY);
                if (item.RETURN_QTY > invQty)
                {
                    // A failed item is recorded with IS_OK "N" and skipped, and the remaining
                    // items are still processed.
                    result.Add(new SyncResult { DATA = item, IS_OK = "N", ERROR_MSG = "退回数量大于库存量" });
                    continue;
                }
                result.AddRange(OnclickMove(item, ownerId, OrderType, fromloc, orders));
            }
            return result;
        }

        /// <summary>
        /// 订单设置核查状态
        /// </summary>
        /// <param name="orderids"></param>
        public void SetCheckOrder(CacheShippingOrderRelatedData relatedData, List<string> orderids)
        {
            List<v_shipping_list> vOrders = new List<v_shipping_list>();
            // vOrders is passed in its positional slot of Fill with all other slots null, so only
            // the shipping-list view rows are loaded for these IDs.
            relatedData.Fill(orderids, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, vOrders, null,null);
            if (vOrders == null || !vOrders.Any())
            {
                throw new BusinessException(C.R("Outbound_001142"));
            }
            // Each requested ID is checked against the loaded rows, and an ID with no row passes
            // null to CheckExists.
            orderids.ForEach(f =>
            {
                v_shipping_list vo = vOrders.FirstOrDefault(f1 => f1.SHIPPING_ORDER_ID == f);
                vo.CheckExists(Tips.NONE, "");
            });
        }

        /// <summary>
        /// 检查是否有正确的扫描数据
        /// </summary>
        /// <param name="scanDatas"></param>
        /// <param name="trackData"></param>
        private void CheckScanSku(List<StockupParamDTO> scanDatas, StockupParamDTO trackData)
        {
            //检查扫描的数据是否为空
            if (scanDatas == null || !scanDatas.Any())
            {
                // Empty or null scan data is rejected before the tracking record is examined.
                throw new BusinessException(C.R("扫描信息不能为空"));
            }
            if (trackData == null)
            {
                throw new BusinessException(C.R("备货信息不能为空"));
            }
            //检查当前明细是否有扫描的SKU不一致的情况
            if (scanDatas.Any(a => a.SKU_ID != trackData.SKU_ID))
            {
                throw new BusinessException(C.R("扫描货品与当前备货货品不一致,请检查"));
            }
        }
    }
}
