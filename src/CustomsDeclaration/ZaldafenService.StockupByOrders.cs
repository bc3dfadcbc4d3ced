/*
 * Builds a stocking-up summary for a set of shipping orders. It loads the orders and their stockup
 * detail lines that still have unpicked quantity at a location, plus related customer, SKU, lot
 * template, location, unit and LPN records. It then groups the lines on owner, SKU, location, LPN,
 * produce date, carton, unit and LOT_ATTR05. Each group becomes one detail row holding the summed
 * remaining quantity and a per-line breakdown. An empty id list, no matching orders or no
 * qualifying lines each end in a BusinessException.
 */
using Dapper;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.Common;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.ApiHelper;
using SCM.WMS7.DTO.Query;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using Newtonsoft.Json;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.Service.Client;
using SCM.WMS7.Service.Handle;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService : IZaldafenService, IAppService
    {
        /// <summary>
        /// 根据出货单查询备货数量
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <param name="LotAttrLabel"></param>
        /// <returns></returns>
        public ShippingOrderSumStockupDTO SearchStockupByOrders(List<string> shippingOrderIds, string LotAttrLabel = "颜色")
        {
            ShippingOrderSumStockupDTO rsp = new ShippingOrderSumStockupDTO();
            // An empty id list is rejected before any database query is made.
            if (shippingOrderIds.Count() == 0)
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000295"))));
            rsp.SHIPPING_ORDER_IDS = shippingOrderIds;
            // Orders are loaded first so that a list of ids matching nothing fails with its own
            // message before the stockup lines are queried.
            List<shipping_order> shippingOrders = _repo.GetQueryableByQuery<shipping_order>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID)).ToList();
            if (!shippingOrders.Any())
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000296"))));
            // A line qualifies only if its status is neither Closed nor Stockup, it has a
            // location, and STOCKUP_QTY minus PICKED_QTY is positive. For example, 10 stocked and
            // 4 picked leaves 6 and is kept, while 10 and 10 is dropped.
            var stockupList = _repo.GetQueryableByQuery<shipping_stockup_detail>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID)
                && (o.STOCKUP_STATUS_SC != OrderStockupStatus.Closed)
                && (o.STOCKUP_STATUS_SC != OrderStockupStatus.Stockup)
                && ((o.STOCKUP_QTY - o.PICKED_QTY) > ((decimal?)0))
                && (o.LOC != null)
            );
            //任务分配
            if (_hasTaskAssignRule)
                stockupList = stockupList.Where(p => p.DESIGNATE_BY == LoginUser.UserID && p.IS_DESIGNATE == "Y");
            // The query runs here, after the optional task-assignment filter has narrowed it to
            // lines designated to the current user.
            var detailSTockupResultList = stockupList.ToList();
            if (!detailSTockupResultList.Any())
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000297"))));
            // External ids come from every order that was found, including orders that have no
            // qualifying stockup lines.
            rsp.EXTERNAL_ORDER_IDS = shippingOrders.Select(o => o.EXTERNAL_ORDER_ID).ToList();
            // Distinct on the anonymous type compares all eight members by value, so lines that
            // differ only in LOT_ATTR05 or unit form separate rows.
            var ownerSkuLocsGroup = detailSTockupResultList
                .Select(o => new
                {
                    OWNER_ID = o.OWNER_ID,
                    SKU_ID = o.SKU_ID,
                    LOC = o.LOC,
                    PRODUCE_DATE = o.PRODUCE_DATE,
                    CARTON_ID = o.CARTON_ID,
                    UOM_ID = o.UOM_ID,
                    LOT_ATTR05 = o.LOT_ATTR05,
                    LPN_ID = o.LPN_ID
                }).Distinct();
            //客户信息
            var customers = _repo.GetQueryableByQuery<shipping_trade_partner>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID)).ToList();
            // Only the first customer record is used for the header, even when the orders belong
            // to several customers.
            rsp.CUSTOMER_NAME = customers.FirstOrDefault()?.CUSTOMER_NAME;
            //商品信息
            rsp.LOC_CONVERGE = shippingOrders.FirstOrDefault()?.LOC_CONVERGE;
            var skuIds = detailSTockupResultList.Select(o => o.SKU_ID).Distinct().ToList();
            var skuList = _repo.GetQueryableByQuery<sku>(o => o.IS_ACTIVE == "Y" && skuIds.Contains(o.SKU_ID)).ToList();
            //备货查询：明细列表中增加批次信息,根据商品的批次模板设置显示批次信息
            var LotTemplateIds = skuList.Select(x => x.LOT_TEMPLATE_ID).Distinct().ToList();
            // Only template details whose WCS_USE_FIELD equals LotAttrLabel are loaded, so each
            // row shows at most that one lot attribute.
            var lotTemplateList = _repo.GetByQuery<lot_template_detail>(x => LotTemplateIds.Contains(x.LOT_TEMPLATE_ID) && x.WCS_USE_FIELD == LotAttrLabel);

            //库位类型
            var locs = detailSTockupResultList.Select(o => o.LOC).Distinct().ToList();
            var loc_types = _repo.GetQueryableByQuery<location>(o => locs.Contains(o.LOC)).ToList();
            //包装规格
            var uomes = _repo.GetQueryableByQuery<uom>(o => o.IS_ACTIVE == "Y").ToList();
            //层数
            var lpnIds = ownerSkuLocsGroup.Select(c => c.LPN_ID).ToList();
            // LPN ids are taken from the grouped keys, so the same id can appear more than once in
            // this list.
            var lpns = _repo.GetByIDs<lpn>(c => c.LPN_ID, lpnIds);
            // When none of the SKUs is active, Details is not assigned and the response carries
            // only header fields.
            if (skuList.Any())
            {
                List<ShippingStockupDetailDTO> shippingStockupDetailDTOList = new List<ShippingStockupDetailDTO>();
                foreach (var item in ownerSkuLocsGroup)
                {
                    // The full line list is scanned again for each group. Ordering by CREATED_DATE
                    // makes the earliest line the base record used for mapping below.
                    var groupLineStockupDatas = detailSTockupResultList.Where(o => o.OWNER_ID == item.OWNER_ID
                        && o.SKU_ID == item.SKU_ID
                        && o.LOC == item.LOC
                        && o.LPN_ID == item.LPN_ID
                        && o.PRODUCE_DATE == item.PRODUCE_DATE
                        && o.CARTON_ID == item.CARTON_ID
                        && o.UOM_ID == item.UOM_ID
                        && o.LOT_ATTR05 == item.LOT_ATTR05
                    ).OrderBy(o => o.CREATED_DATE).ToList();//关键信息分组
                    var shippingStockupDetailDTO = new ShippingStockupDetailDTO();
                    //备货基础信息
                    CommonMethod.MapData(groupLineStockupDatas.FirstOrDefault(), shippingStockupDetailDTO);
                    shippingStockupDetailDTO.OWNER_ID = item.OWNER_ID;
                    shippingStockupDetailDTO.SKU_ID = item.SKU_ID;
                    shippingStockupDetailDTO.LOC = item.LOC;
                    shippingStockupDetailDTO.LPN_ID = item.LPN_ID;
                    shippingStockupDetailDTO.PRODUCE_DATE = item.PRODUCE_DATE;
                    shippingStockupDetailDTO.CARTON_ID = item.CARTON_ID;
                    // The total is the remaining quantity summed over the group. For example,
                    // lines of 10−4 and 5−0 give 11.
                    shippingStockupDetailDTO.TOTAL_PICK_QTY = groupLineStockupDatas.Sum(o => o.STOCKUP_QTY - o.PICKED_QTY);
                    //商品信息
                    shippingStockupDetailDTO.SKU_NAME = skuList.FirstOrDefault(o => o.SKU_ID == item.SKU_ID)?.SKU_NAME;
                    //包装规格信息
                    shippingStockupDetailDTO.UOM_ID = item.UOM_ID;
                    shippingStockupDetailDTO.UOM_NAME = uomes.FirstOrDefault(o => o.UOM_ID == item.UOM_ID)?.UOM_NAME;
                    //库位类型
                    shippingStockupDetailDTO.PK_LOGICAL_LOC = loc_types.FirstOrDefault(o => o.LOC == item.LOC)?.PK_LOGICAL_LOC;
                    // sku is null when the SKU is not among the active SKUs, and the template
                    // lookup below then uses a null id.
                    var sku = skuList.FirstOrDefault(o => o.SKU_ID == item.SKU_ID);
                    //批次信息
                    var thisLotTemplate = lotTemplateList.Where(x => x.LOT_TEMPLATE_ID == sku?.LOT_TEMPLATE_ID);
                    // If no template detail matches, LOT_ATTR_FIELD is not assigned here.
                    if (thisLotTemplate.Any())
                    {
                        shippingStockupDetailDTO.LOT_ATTR_FIELD = thisLotTemplate.FirstOrDefault().LOT_ATTR_FIELD;
                    }
                    //层数
                    shippingStockupDetailDTO.FLOOR_LEVEL = lpns.FirstOrDefault(o => o.LPN_ID == item.LPN_ID)?.LPN_UDF1;

                    var stockPickDetails = new List<StockPickDetail>();
                    foreach (var p in groupLineStockupDatas)
                    {
                        var stockPickDetail = new StockPickDetail();
                        //应收客户名称
                        stockPickDetail.CUSTOMER_NAME = customers.FirstOrDefault(o => o.SHIPPING_ORDER_ID == p.SHIPPING_ORDER_ID)?.CUSTOMER_NAME;
                        // This is the per-line remaining quantity, one addend of TOTAL_PICK_QTY.
                        stockPickDetail.STOCK_PICK_QTY = p.STOCKUP_QTY - p.PICKED_QTY;
                        //行号
                        stockPickDetail.LINE_ID = Convert.ToDecimal(p.LINE_ID);
                        //外部单据ID
                        stockPickDetail.EXTERNAL_ORDER_ID = shippingOrders.FirstOrDefault(o => o.SHIPPING_ORDER_ID == p.SHIPPING_ORDER_ID).EXTERNAL_ORDER_ID;
                        stockPickDetail.OWNER_ID = p.OWNER_ID;
                        stockPickDetail.SHIPPING_ORDER_ID = p.SHIPPING_ORDER_ID;
                        stockPickDetail.VENDOR_ID = p.VENDOR_ID;
                        stockPickDetail.VENDOR_NAME = p.VENDOR_NAME;
                        stockPickDetail.LOT_ATTR03 = p.LOT_ATTR03;
                        stockPickDetails.Add(stockPickDetail);
                    }
                    if (stockPickDetails.Any())
                        stockPickDetails = stockPickDetails.OrderBy(o => o.SHIPPING_ORDER_ID).ToList();
                    shippingStockupDetailDTO.stockPickDetails = stockPickDetails;
                    shippingStockupDetailDTOList.Add(shippingStockupDetailDTO);
                }
                // Rows are sorted ascending by location type. With the default string comparer,
                // rows with no location record (null) come first.
                rsp.Details = shippingStockupDetailDTOList.OrderBy(o => o.PK_LOGICAL_LOC).ToList();
            }
            return rsp;
        }
    }
}
