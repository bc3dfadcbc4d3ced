/*
 * Builds a stock-up summary for a set of shipping orders by loading the orders, the current user's
 * designated stock-up lines that still have quantity left to pick, and the related trade partners,
 * SKUs, lot template details, locations, units and LPNs. The lines are grouped by owner, SKU,
 * location, produce date, carton, unit, LOT_ATTR05 and LPN. Each group becomes one detail row that
 * carries its remaining quantity and a pick list of the lines behind it, and the rows are sorted
 * by logical pick location. An empty ID list, no matching orders, or no eligible lines each raise
 * a business exception.
 */
using Newtonsoft.Json;
using SCM.Contract.Common;
using SCM.Contract.Configration;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Page.Query.StockPick;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Sos;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.WebApp.Swatch;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        public ShippingOrderSumStockupDTO SearchStockupByOrders(List<String> shippingOrderIds,  String LotAttrLabel = "颜色")
        {
            var result = new ShippingOrderSumStockupDTO();
            // Checked before any query, so an empty list fails at once instead of returning an
            // empty summary.
            if (shippingOrderIds.Count() == 0)
            {
                throw new BusinessException(string.Format(Common.CustomsDeclaration_000295.C()));
            }
            result.SHIPPING_ORDER_IDS = shippingOrderIds;
            var orders = repo.GetQueryableByQuery<shipping_order>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID), false).ToList();

            if (!orders.Any())
            {
                throw new BusinessException(string.Format(Common.CustomsDeclaration_000296.C()));
            }

            // Keeps only lines designated to the logged-in user that have a location, are neither
            // Closed nor Stockup, and have remaining quantity above zero, with nulls counted as
            // zero: stock-up 10 and picked 4 leaves 6 and qualifies, while 10 and 10 is excluded.
            var stockUpDetails = repo.GetQueryableByQuery<shipping_stockup_detail>(o =>
               shippingOrderIds.Contains(o.SHIPPING_ORDER_ID)
            && o.STOCKUP_STATUS_SC != OrderStockupStatus.Closed
            && o.STOCKUP_STATUS_SC != OrderStockupStatus.Stockup
            && ((o.STOCKUP_QTY ?? 0) - (o.PICKED_QTY ?? 0)) > 0
            && o.LOC != null
            && o.DESIGNATE_BY == LoginUser.UserID
            && o.IS_DESIGNATE == "Y"
            , false).ToList();

            if (!stockUpDetails.Any())
            {
                throw new BusinessException(string.Format(Common.CustomsDeclaration_000297.C()));
            }

            result.EXTERNAL_ORDER_IDS = orders.Select(o => o.EXTERNAL_ORDER_ID).ToList();
            // Distinct on an anonymous type compares all eight fields by value, so each distinct
            // combination yields exactly one detail row.
            var groupItem = stockUpDetails.Select(o => new { o.OWNER_ID, o.SKU_ID, o.LOC, o.PRODUCE_DATE, o.CARTON_ID, o.UOM_ID, o.LOT_ATTR05, o.LPN_ID }).Distinct();
            var partners = repo.GetQueryableByQuery<shipping_trade_partner>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID), false).ToList();
            // Header customer name and convergence location come from the first partner and first
            // order only, so with several orders just one of each is shown.
            result.CUSTOMER_NAME = partners.FirstOrDefault()?.CUSTOMER_NAME;
            result.LOC_CONVERGE = orders.FirstOrDefault()?.LOC_CONVERGE;
            var skuIds = stockUpDetails.Select(o => o.SKU_ID).Distinct().ToList();
            // Only active SKUs are loaded, which decides the skus.Any() check below.
            var skus = repo.GetQueryableByQuery<sku>(o => o.IS_ACTIVE == CodeMaster.YesOrNo.Y && skuIds.Contains(o.SKU_ID), false).ToList();
            var LotTemplateIds = skus.Select(x => x.LOT_TEMPLATE_ID).Distinct().ToList();
            var lotDefine = repo.GetByQuery<lot_template_detail>(x => LotTemplateIds.Contains(x.LOT_TEMPLATE_ID), true, true);
            var locs = stockUpDetails.Select(o => o.LOC).Distinct().ToList();
            var logicLocs = repo.GetQueryableByQuery<location>(o => locs.Contains(o.LOC), false).ToList();
            var uoms = repo.GetQueryableByQuery<uom>(o => o.IS_ACTIVE == YesOrNo.Y, false).ToList();
            var lpnIds = groupItem.Select(c => c.LPN_ID).Distinct().ToList();
            var lpns = repo.GetByIDs<lpn>(c => c.LPN_ID, lpnIds, false);

            // When none of the lines' SKUs is active, Details is left at its default and only the
            // header fields are returned.
            if (skus.Any())
            {
                var Details = new List<ShippingStockupDetailDTO>();
                foreach (var item in groupItem)
                {
                    // Reselects this group's lines by the same eight fields, oldest first, so
                    // MapData copies defaults from the earliest line and the assignments that
                    // follow then set the group key fields.
                    var stockUpList = stockUpDetails.Where(o => o.OWNER_ID == item.OWNER_ID && o.SKU_ID == item.SKU_ID && o.LOC == item.LOC && o.PRODUCE_DATE == item.PRODUCE_DATE && o.CARTON_ID == item.CARTON_ID && o.UOM_ID == item.UOM_ID && o.LOT_ATTR05 == item.LOT_ATTR05 && o.LPN_ID == item.LPN_ID)
                        .OrderBy(o => o.CREATED_DATE).ToList();
                    ShippingStockupDetailDTO shippingStockupDetailDTO = new ShippingStockupDetailDTO();
                    CommonMethod.MapData(stockUpList.FirstOrDefault(), shippingStockupDetailDTO);
                    shippingStockupDetailDTO.OWNER_ID = item.OWNER_ID;
                    shippingStockupDetailDTO.SKU_ID = item.SKU_ID;
                    shippingStockupDetailDTO.LOC = item.LOC;
                    shippingStockupDetailDTO.LPN_ID = item.LPN_ID;
                    shippingStockupDetailDTO.PRODUCE_DATE = item.PRODUCE_DATE;
                    shippingStockupDetailDTO.CARTON_ID = item.CARTON_ID;
                    // Group total of remaining quantities, for example lines with 6 and 3 left
                    // give 9.
                    shippingStockupDetailDTO.TOTAL_PICK_QTY = stockUpList.Sum(o => (o.STOCKUP_QTY ?? 0) - (o.PICKED_QTY ?? 0));
                    shippingStockupDetailDTO.SKU_NAME = skus.FirstOrDefault(o => o.SKU_ID == item.SKU_ID)?.SKU_NAME;
                    shippingStockupDetailDTO.UOM_ID = item.UOM_ID;
                    shippingStockupDetailDTO.UOM_NAME = uoms.FirstOrDefault(o => o.UOM_ID == item.UOM_ID)?.UOM_NAME;
                    shippingStockupDetailDTO.PK_LOGICAL_LOC = logicLocs.FirstOrDefault(o => o.LOC == item.LOC)?.PK_LOGICAL_LOC;

                    var sku = skus.FirstOrDefault(o => o.SKU_ID == item.SKU_ID);
                    // Matches LOT_ATTR_NO against the SKU's LOT_ATTR01 across the details of every
                    // loaded SKU template; when nothing matches or the SKU is not among the active
                    // ones, LOT_ATTR_FIELD keeps whatever MapData set.
                    var lotColorDetail = lotDefine.Where(x => sku != null && x.LOT_ATTR_NO == sku.LOT_ATTR01);
                    if (lotColorDetail.Any())
                    {
                        shippingStockupDetailDTO.LOT_ATTR_FIELD = lotColorDetail.FirstOrDefault().LOT_ATTR_FIELD;
                    }
                    // Floor level is the group LPN's LPN_UDF1, or null when that LPN was not
                    // loaded.
                    shippingStockupDetailDTO.FLOOR_LEVEL = lpns.FirstOrDefault(c => c.LPN_ID == item.LPN_ID)?.LPN_UDF1;


                    var stockPickDetails = new List<StockPickDetail>();
                    foreach (var detail in stockUpList)
                    {
                        StockPickDetail stockPick = new StockPickDetail();
                        stockPick.CUSTOMER_NAME = partners.FirstOrDefault(o => o.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID)?.CUSTOMER_NAME;
                        // As in the group total, nulls are treated as zero, so a line with no
                        // picked quantity yields its full stock-up quantity.
                        stockPick.STOCK_PICK_QTY = (detail.STOCKUP_QTY ?? 0) - (detail.PICKED_QTY ?? 0);
                        stockPick.LINE_ID = Convert.ToDecimal(detail.LINE_ID);
                        // Looks up the line's order among those loaded from the same shipping
                        // order IDs to attach its external order ID.
                        stockPick.EXTERNAL_ORDER_ID = orders.FirstOrDefault(o => o.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID).EXTERNAL_ORDER_ID;
                        stockPick.OWNER_ID = detail.OWNER_ID;
                        stockPick.SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID;
                        stockPick.VENDOR_ID = detail.VENDOR_ID;
                        stockPick.VENDOR_NAME = detail.VENDOR_NAME;
                        stockPick.LOT_ATTR03 = detail.LOT_ATTR03;
                        stockPickDetails.Add(stockPick);
                    }
                    if (stockPickDetails.Any())
                    {
                        // Sorting by shipping order ID keeps each order's lines together within
                        // the group.
                        stockPickDetails = stockPickDetails.OrderBy(o => o.SHIPPING_ORDER_ID).ToList();
                    }
                    shippingStockupDetailDTO.stockPickDetails = stockPickDetails;
                    Details.Add(shippingStockupDetailDTO);
                }

                // Final row order follows logical pick location; rows that share a location keep
                // the order in which the groups were enumerated, since OrderBy is stable.
                result.Details = Details.OrderBy(o => o.PK_LOGICAL_LOC).ToList();
            }

            return result;
        }

    }
}
