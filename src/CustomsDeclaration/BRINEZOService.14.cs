/*
 * Builds pick-list print rows for a set of shipping orders. It loads the order headers and lines,
 * then selects stock-up details through a dynamic search narrowed by scanned location, SKU and
 * zones. Lot and order-header values are copied onto each detail, and the details are grouped into
 * summed rows sorted for printing. Location and owner caches are resolved from the container and
 * primed with the locations and SKUs found, before SKU names and logical locations are read from
 * them. A separate check rejects order edits that lack an ERP order number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.CustomsDeclaration.BRINEZO;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 广东出运接口
    /// </summary>
    public partial class BRINEZOService : AppServiceBase
    {
        /// <summary>
        /// 获取拣货单打印信息（多货位单打印二维码）
        /// </summary>
        public List<ShippingStockupDetailQueryDTO> GetStockupPrintDatas(List<string> ids, StockupParamDTO scanData, List<string> zoneIds = null)
        {
            // A null or empty id list is rejected before any query runs, so the In conditions
            // below never receive an empty array.
            if (ids == null || !ids.Any())
            {
                throw new BusinessException("出库单号不能为空".R());
            }
            var shippingOrders = repo.GetByQuery<v_shipping_list>(q => ids.Contains(q.SHIPPING_ORDER_ID), true);
            var shippingOrderDetails = repo.GetByQuery<shipping_order_detail>(q => ids.Contains(q.SHIPPING_ORDER_ID), true);

            var cacheLocationData = this.Unity.Resolve<CacheLocationData>();
            var cacheOwnerInfo = this.Unity.Resolve<CacheOwnerInfo>();

            // A scanned location is replaced by the LOC value held in the location cache. An
            // unknown location throws instead of quietly returning no rows.
            if (!string.IsNullOrEmpty(scanData.LOC))
            {
                var location = cacheLocationData.GetLocation(scanData.LOC);
                if (location == null)
                {
                    throw new BusinessException($"货位：{scanData.LOC},不存在或已删除");
                }
                scanData.LOC = location.LOC;
            }
            // The order-id condition is always added. LOC and SKU conditions are added only when
            // the scan values are non-blank, and a zone list adds a second LOC In condition
            // alongside any scanned LOC.
            var searchParams = new SearchParameters();
            searchParams.QueryModel.Items.Add(new DynamicSearch.Model.ConditionItem("SHIPPING_ORDER_ID", DynamicSearch.Model.QueryMethod.In, ids.ToArray()));
            if (!string.IsNullOrWhiteSpace(scanData.LOC))
            {
                searchParams.QueryModel.Items.Add(new DynamicSearch.Model.ConditionItem("LOC", DynamicSearch.Model.QueryMethod.Equal, scanData.LOC));
            }
            if (!string.IsNullOrWhiteSpace(scanData.SKU_ID))
            {
                searchParams.QueryModel.Items.Add(new DynamicSearch.Model.ConditionItem("SKU_ID", DynamicSearch.Model.QueryMethod.Equal, scanData.SKU_ID));
            }
            if (zoneIds != null && zoneIds.Any())
            {
                var loctaion = cacheLocationData.GetLocationByZone(zoneIds);
                searchParams.QueryModel.Items.Add(new DynamicSearch.Model.ConditionItem("LOC", DynamicSearch.Model.QueryMethod.In, loctaion.Select(s => s.LOC).ToArray()));
            }
            var result = repo.GetQueryableByQuery<shipping_stockup_detail>(q => true, true).Where(searchParams.QueryModel).ToList();

            var allLoc = result.Select(s => s.LOC).Distinct().ToList();
            var orderAllIds = result.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            // A null ORDER_LINE_ID is mapped to 0 here and in the lookups below, so such details
            // match lot and order lines whose LINE_ID is 0.
            var orderAllLineIds = result.Select(s => s.ORDER_LINE_ID ?? 0).Distinct().ToList();

            //出库单明细批次
            var orderDetails = repo.GetByQueryAsync<shipping_detail_lot>(q => orderAllIds.Contains(q.SHIPPING_ORDER_ID) && orderAllLineIds.Contains(q.LINE_ID), true).Result;

            // Each detail takes LOT_ATTR01 from the first lot row with the same order and line.
            // SSD_UDF9, SSD_UDF10 and SSD_UDF8 are overwritten from the order header, and a
            // missing or DateTime.MinValue request date becomes null. SSD_UDF9 and LOT_ATTR01 then
            // feed the grouping key below.
            result.ForEach(f =>
            {
                f.LOT_ATTR01 = orderDetails.FirstOrDefault(f1 => f1.SHIPPING_ORDER_ID == f.SHIPPING_ORDER_ID && f1.LINE_ID == (f.ORDER_LINE_ID ?? 0))?.LOT_ATTR01;
                var shipping = shippingOrders.FirstOrDefault(f1 => f1.SHIPPING_ORDER_ID == f.SHIPPING_ORDER_ID);
                if (shipping != null)
                {
                    f.SSD_UDF9 = shipping.EXTERNAL_ORDER_ID;
                    f.SSD_UDF10 = shipping.WORK_SHIFT;
                    f.SSD_UDF8 = shipping.REQUEST_SHIP_DATE == null || shipping.REQUEST_SHIP_DATE == DateTime.MinValue ? null : shipping.REQUEST_SHIP_DATE.Value.ToString("yyyy-MM-dd HH:mm:ss");
                }
            });

            // Registers the locations and each owner's SKUs that the later GetLocation and GetSku
            // lookups read. The owner is SKU_OWNER_ID when it is set, otherwise OWNER_ID, which is
            // the same rule the SKU_NAME lookup uses.
            cacheLocationData.RegisterIds(allLoc);
            foreach (var g in result.GroupBy(g => string.IsNullOrEmpty(g.SKU_OWNER_ID) ? g.OWNER_ID : g.SKU_OWNER_ID))
            {
                cacheOwnerInfo.AddSkus(g.Key, g.Select(s => s.SKU_ID).Distinct().ToArray());
            }

            var uomids = result.Select(s => s.UOM_ID).Distinct().ToList();
            var uoms = repo.GetByQuery<uom>(q => uomids.Contains(q.UOM_ID), true);

            //拣货 --完全拣货状态
            var datas = new List<ShippingStockupDetailQueryDTO>();
            // Because SSD_UDF9 holds the external order id, rows for the same location, SKU and
            // lot stay separate per external order.
            foreach (var item in result.GroupBy(g => new { g.LOC, g.SSD_UDF9, g.OWNER_ID, g.SKU_OWNER_ID, g.SKU_ID, g.LOT_ATTR01 }))
            {
                // These are the rows that are not yet fully stocked up. If none are open, the
                // status is Stockup; if all are open, it is the highest open status; otherwise it
                // is PartStockup. For example, three rows with one at Stockup give PartStockup.
                var detail = item.Where(w => w.STOCKUP_STATUS_SC != DTO.Enum.OrderStockupStatus.Stockup).ToList();
                var orderLineIds = item.Select(s => s.ORDER_LINE_ID ?? 0).Distinct().ToList();
                var orderIds = item.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var listGq = shippingOrders.Where(w => orderIds.Contains(w.SHIPPING_ORDER_ID)).ToList();
                var itemFirst = item.First();

                // ORIGINAL_QTY sums the order quantities of lines whose order and line pair occurs
                // in the group with the same SKU. SOD_UDF29 and SOD_UDF30 take the smallest
                // product line and ticket sequence. SHIPPING_ORDER_ID joins the distinct order
                // ids, ordered by those two values, with commas. SSD_UDF8 keeps the earliest
                // non-blank request date.
                datas.Add(new ShippingStockupDetailQueryDTO
                {
                    OWNER_ID = item.Key.OWNER_ID,
                    SKU_ID = item.Key.SKU_ID,
                    SKU_OWNER_ID = item.Key.SKU_OWNER_ID,
                    LOC = item.Key.LOC,
                    STOCKUP_QTY = item.Sum(s => s.STOCKUP_QTY ?? 0),
                    PICKED_QTY = item.Sum(s => s.PICKED_QTY ?? 0),
                    STOCKUP_STATUS_SC = !detail.Any() ? DTO.Enum.OrderStockupStatus.Stockup.ToString() : item.Count() == detail.Count() ? detail.Max(m => m.STOCKUP_STATUS_SC).ToString() : DTO.Enum.OrderStockupStatus.PartStockup.ToString(),
                    SKU_NAME = cacheOwnerInfo.GetSku(string.IsNullOrEmpty(item.Key.SKU_OWNER_ID) ? item.Key.OWNER_ID : item.Key.SKU_OWNER_ID, item.Key.SKU_ID)?.SKU_NAME,
                    PK_LOGICAL_LOC = cacheLocationData.GetLocation(item.Key.LOC)?.PK_LOGICAL_LOC,
                    ORIGINAL_QTY = shippingOrderDetails.Where(n => orderLineIds.Contains(n.LINE_ID) && item.Any(s => s.SHIPPING_ORDER_ID == n.SHIPPING_ORDER_ID && (s.ORDER_LINE_ID ?? 0) == n.LINE_ID) && n.SKU_ID == item.Key.SKU_ID).Sum(n => n.ORDER_QTY),
                    UOM_ID = uoms.FirstOrDefault(f1 => f1.UOM_ID == item.First().UOM_ID)?.UOM_NAME,
                    EXTERNAL_LOT = itemFirst.EXTERNAL_LOT,
                    SOD_UDF29 = listGq.Min(o => o.PRODUCT_LINE).ToString(),
                    SOD_UDF30 = listGq.Min(o => o.PRODUCT_LINEID_TICKET_SEQ_NO).ToString(),
                    SHIPPING_ORDER_ID = string.Join(",", listGq.OrderBy(n => n.PRODUCT_LINE).ThenBy(n => n.PRODUCT_LINEID_TICKET_SEQ_NO).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToArray()),
                    PACK_ID = itemFirst.PACK_ID,
                    PACK_QTY = itemFirst.PACK_QTY ?? 0,
                    EA_UOM_ID = itemFirst.EA_UOM_ID,
                    LOT_ATTR01 = item.Key.LOT_ATTR01,
                    EXTERNAL_ORDER_ID = item.Key.SSD_UDF9,
                    SSD_UDF9 = item.Key.SSD_UDF9,
                    SSD_UDF10 = itemFirst.SSD_UDF10,
                    SSD_UDF8 = item.Any(w => !string.IsNullOrWhiteSpace(w.SSD_UDF8)) ? item.Where(w => !string.IsNullOrWhiteSpace(w.SSD_UDF8)).Min(m => Convert.ToDateTime(m.SSD_UDF8)).ToString("yyyy-MM-dd HH:mm:ss") : null,
                });
            }
            // The ticket sequence is sorted as an integer, with blank treated as 0, so "10" comes
            // after "9". The product line, however, is sorted as text.
            return datas.OrderBy(n => n.SOD_UDF29).ThenBy(n => Convert.ToInt32(string.IsNullOrWhiteSpace(n.SOD_UDF30) ? "0" : n.SOD_UDF30)).ThenBy(n => n.PK_LOGICAL_LOC).ThenBy(n => n.EXTERNAL_ORDER_ID).ThenBy(n => n.SKU_ID).ToList();
        }


        /// <summary>
        /// 效验ERP订单号
        /// </summary>
        void CheckOrderKeys(List<BRINEZOOrderEditDTO> datas)
        {
            // One blank or whitespace-only ERP number in any entry rejects the whole list.
            if (datas.Any(a => string.IsNullOrWhiteSpace(a.EXTERNAL_ORDER_ID2)))
            {
                throw new BusinessException("ERP单号不能为空");
            }
        }

    }
}
