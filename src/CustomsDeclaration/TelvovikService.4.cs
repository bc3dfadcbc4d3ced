/*
 * Supports manual allocation and batch shipping views for outbound orders. SearchPgWhere and
 * SearchPttWhere add lot-attribute IN clauses to a where string passed by ref, taking the allowed
 * values from bottle_manage rows. SearchInvData then adds conditions from the DTO and from the
 * allocation rule, and runs the manual-allocation SQL. SetshippingWhDetails pages the resulting
 * rows and fills them with order-line data. Every value placed inside quoted SQL literals here
 * goes through EscapeSqlValue. GetShippingList separately lets a caller step through picked orders
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Data;
using System.Linq.Expressions;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.MySqlConnector;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.WaveManagement;
using SCM.WMS7.Service.AGV;
using SCM.WMS7.Service.AutoAllocation;
using Quantum.Framework;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TelvovikService : BaseService, ITelvovikService
    {
        /// <summary>
        /// Doubles each backslash and each single quote, so O'Ne\x becomes O''Ne\\x for use inside
        /// a single-quoted literal; a null input returns null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        #region 手工分配查询 特殊过滤
        /// <summary>
        /// Acts only when PskuClassId is "瓶盖"; any other class leaves strWhere unchanged.
        /// </summary>
        private void SearchPgWhere(string PskuClassId, string ownerId, string skuId, string proLineId, List<sku> skuList, ShippingPickDetailEditDTO ShippingPickDTO, ref string strWhere)
        {
            List<bottle_manage> bottleManages = new List<bottle_manage>();
            string ppSkuid = string.Empty;
            if (PskuClassId == "瓶盖")
            {
                ppSkuid = skuList.Where(q => q.SKU_CLASS_ID2 == "瓶坯")?.FirstOrDefault()?.SKU_ID;
                // The order's sku list must hold an item whose SKU_CLASS_ID2 is "瓶坯", or a
                // BusinessException stops the allocation.
                if (string.IsNullOrEmpty(ppSkuid))
                {
                    throw new BusinessException("订单无瓶盖商品不允许分配");
                }
                // The bottle_manage rows for this owner, the "瓶坯" sku, the production line and
                // target sku skuId decide which lots qualify.
                bottleManages = _repo.GetByQuery<bottle_manage>(s => s.OWNER_ID == ownerId && s.SKU_ID == ppSkuid && s.PRODUCTION_LINE_ID == proLineId && s.TARGET_SKU_ID == skuId, true, false).ToList();
                if (!StringHelper.IsEmpty(bottleManages))
                {
                    // Each distinct value set becomes its own IN filter. For example, rows with
                    // TARGET_MODULENUMBER A and B add " and LOT_ATTRIBUTE.LOT_ATTR11 IN ('A','B')
                    // ". The filters are ANDed, so a lot must match all three sets.
                    var Caps = bottleManages.Select(s => s.TARGET_MODULENUMBER).Distinct().ToArray();
                    var gaizhi = bottleManages.Select(s => s.COVERING_MATERIAL).Distinct().ToArray();
                    var gongyingshang = bottleManages.Select(s => s.TARGET_VENDORID).Distinct().ToArray();
                    if (!StringHelper.IsEmpty(Caps))
                    {
                        strWhere += " and LOT_ATTRIBUTE.LOT_ATTR11 IN ('" + string.Join("','", Caps.Select(EscapeSqlValue)) + "') ";
                    }
                    if (!StringHelper.IsEmpty(gaizhi))
                    {
                        strWhere += " and LOT_ATTRIBUTE.LOT_ATTR12 IN ('" + string.Join("','", gaizhi.Select(EscapeSqlValue)) + "') ";
                    }
                    if (!StringHelper.IsEmpty(gongyingshang))
                    {
                        strWhere += " and LOT_ATTRIBUTE.VENDOR_ID IN ('" + string.Join("','", gongyingshang.Select(EscapeSqlValue)) + "') ";
                    }
                }

                v_shipping_pick_list shipping_Pick_List = null;
                // Rows are sorted by CREATED_DATE descending, so the first one is the most recent
                // pick for this owner, sku and production line, which is held in PICK_UDF4.
                List<v_shipping_pick_list> shippingPickLists = _repo.GetQueryableByQuery<v_shipping_pick_list>(s => s.OWNER_ID == ownerId && s.SKU_ID == skuId && s.PICK_UDF4 == proLineId, false).OrderByDescending(q => q.CREATED_DATE).ToList();
                if (!StringHelper.IsEmpty(shippingPickLists))
                {
                    shipping_Pick_List = shippingPickLists.FirstOrDefault();
                }
                if (ShippingPickDTO == null)
                {
                    ShippingPickDTO = new ShippingPickDetailEditDTO();
                }
                // Copies the pick's owner, sku and external lot into the DTO. The parameter is not
                // passed by ref, so these values reach the caller only through a DTO the caller
                // supplied.
                if (shipping_Pick_List != null)
                {
                    ShippingPickDTO.OWNER_ID = shipping_Pick_List.OWNER_ID;
                    ShippingPickDTO.SKU_ID = shipping_Pick_List.SKU_ID;
                    ShippingPickDTO.EXTERNAL_LOT = shipping_Pick_List.EXTERNAL_LOT;
                }
            }
        }

        /// <summary>
        /// Acts only for PskuClassId "聚葡萄糖". It limits lots to the VENDORID values of bottle_manage
        /// rows that match owner, sku and flavor. If no rows match, strWhere is unchanged.
        /// </summary>
        private void SearchPttWhere(string PskuClassId, string ownerId, string skuId, string strFlavor, List<sku> skuList, ref string strWhere)
        {
            List<bottle_manage> bottleManages = new List<bottle_manage>();
            if (PskuClassId == "聚葡萄糖")
            {
                bottleManages = _repo.GetByQuery<bottle_manage>(s => s.OWNER_ID == ownerId && s.SKU_ID == skuId && s.FLAVOR == strFlavor, true, false).ToList();
                if (!StringHelper.IsEmpty(bottleManages))
                {
                    var jinghuafang = bottleManages.Select(s => s.VENDORID).Distinct().ToArray();
                    if (!StringHelper.IsEmpty(jinghuafang))
                    {
                        strWhere += " and LOT_ATTRIBUTE.VENDOR_ID IN ('" + string.Join("','", jinghuafang.Select(EscapeSqlValue)) + "') ";
                    }
                }
            }
        }
        #endregion

        #region 手工分配查询结果处理
        /// <summary>
        /// Filters TempList with the search's QueryModel, then takes one page. The offset is
        /// (CurrentPage - 1) * PageSize, so page 3 with size 20 skips 40 rows. The count before
        /// paging is written back to PageInfo.TotalCount.
        /// </summary>
        private static List<ShippPickManualQueryDTO> SetshippingWhDetails(SearchParameters seachParameters, shipping_transport shippingTransportModel, shipping_order_detail shippingorderDetail, List<ShippPickManualQueryDTO> TempList)
        {
            List<ShippPickManualQueryDTO> shippPickManuals = new List<ShippPickManualQueryDTO>();
            int totalcount = 0;
            TempList = Pagination<ShippPickManualQueryDTO>.PageList(TempList.AsQueryable().Where(seachParameters.QueryModel), (seachParameters.PageInfo.CurrentPage - 1) * seachParameters.PageInfo.PageSize, seachParameters.PageInfo.PageSize, seachParameters.PageInfo.SortField, seachParameters.PageInfo.SortDirection, out totalcount).ToList();
            seachParameters.PageInfo.TotalCount = totalcount;
            // SEQ_NO numbers rows 1, 2, 3 within the returned page only, so it restarts on each
            // page.
            decimal ss = 1;
            foreach (var item in TempList)
            {
                // Each row gets a new 32-character hex GUID, New status and zero allocated
                // quantity, plus line, pack and unit data from the order line.
                item.GUID = Guid.NewGuid().ToString("N");
                item.ORDER_STATUS_SC = OrderStatus.New;
                item.WH_ID = shippingorderDetail.WH_ID;
                item.SHIPPING_ORDER_ID = shippingorderDetail.SHIPPING_ORDER_ID;
                item.ALLOCATED_QTY = 0;
                item.ORDER_LINE_ID = shippingorderDetail.LINE_ID;
                item.SKU_NAME = shippingorderDetail.SKU_NAME;
                item.PACK_ID = shippingorderDetail.PACK_ID;
                item.PACK_QTY = shippingorderDetail.PACK_QTY;
                item.UOM_ID = shippingorderDetail.UOM_ID;
                item.EA_UOM_ID = shippingorderDetail.EA_UOM_ID;
                item.SEQ_NO = ss;
                // Without a transport record, door, stop and route become empty strings.
                item.DOOR = shippingTransportModel != null ? shippingTransportModel.DOOR : "";
                item.STOP = shippingTransportModel != null ? shippingTransportModel.STOP : "";
                item.ROUTE = shippingTransportModel != null ? shippingTransportModel.ROUTE : "";
                // The target case and LPN default to the row's current case and LPN.
                item.TO_CASE_ID = item.CASE_ID;
                item.TO_LPN_ID = item.LPN_ID;
                ss++;
                shippPickManuals.Add(item);
            }
            // Rows are changed in place, so the returned page holds the same objects that were
            // added to shippPickManuals.
            return TempList;
        }
        #endregion

        private static DataTable SearchInvData(ShippingPickDetailEditDTO ShippingPickDTO, shipping_order_detail shippingorderDetail, OutboundCommonMethod _commonMethod,string ownerId, string skuId, string strsqlwhere, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork)
        {
            // A missing DTO or an empty SKU_PROPERTY gives an empty value, which later skips the
            // SKU_PROPERTY condition.
            string skuPropertywhere = !string.IsNullOrEmpty(ShippingPickDTO?.SKU_PROPERTY) ? ShippingPickDTO.SKU_PROPERTY : "";
            if (ShippingPickDTO != null)
            {
                // The where text is built in this order: the caller's filters, then conditions
                // from the DTO's fields for INV_LOT_LOC_LPN_CASE and LOT_ATTRIBUTE, then the order
                // line's "Allocate" rule.
                strsqlwhere += CommonMethod.GetDtoToSearchSqlWhere<ShippingPickDetailEditDTO, inv_lot_loc_lpn_case>(ShippingPickDTO, "INV_LOT_LOC_LPN_CASE", false);
                strsqlwhere += CommonMethod.GetDtoToSearchSqlWhere<ShippingPickDetailEditDTO, lot_attribute>(ShippingPickDTO, "LOT_ATTRIBUTE", true);
            }
            string ruleWhere = _commonMethod.ShippingRuleCheck(shippingorderDetail, "Allocate", unity);
            if (!string.IsNullOrEmpty(ruleWhere))
            {
                strsqlwhere += ruleWhere;
            }
            DataTable oDataTable = null;
            // A non-empty SKU_PROPERTY is escaped and placed as an equality ahead of the other
            // conditions. Rows come back newest PRODUCE_DATE first.
            string strSql = DBSql.GetOutBoundSql("GETMANUALALLOCATE", _unitofWork.DataContext.Database, ownerId, skuId, (string.IsNullOrEmpty(skuPropertywhere) ? " " + strsqlwhere : " AND LOT_ATTRIBUTE.SKU_PROPERTY ='" + EscapeSqlValue(skuPropertywhere) + "' " + strsqlwhere) + " ORDER BY  LOT_ATTRIBUTE.PRODUCE_DATE DESC ");
            oDataTable = CommonMethod.GetDataDt(_unitofWork.DataContext, strSql, false);
            return oDataTable;
        }

        public object GetShippingList(List<string> Ids, string ShippingOrderId)
        {
            // Only orders from Ids in Picked status are used. If none match, the method returns
            // null.
            List<shipping_order> shipping = _repo.GetByQuery<shipping_order>(s => Ids.Contains(s.SHIPPING_ORDER_ID) && s.ORDER_STATUS_SC == OrderStatus.Picked).ToList();

            List<BatchShippingListDTO> batchShippingList = new List<BatchShippingListDTO>();
            if (shipping == null || !shipping.Any())
            {
                return null;
            }
            foreach (var shippingOrder in shipping)
            {
                var transportEntity = _repo.GetByID<shipping_transport>(shippingOrder.SHIPPING_ORDER_ID);
                var List = _repo.GetByQuery<v_shipping_pick_list>(s => s.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID).ToList();
                BatchShippingListDTO batchShippingListDTO = new BatchShippingListDTO()
                {
                    SHIPPING_ORDER_ID = shippingOrder.SHIPPING_ORDER_ID,
                    EXTERNAL_ORDER_ID = shippingOrder.EXTERNAL_ORDER_ID,
                    REQUEST_SHIP_DATE = shippingOrder.REQUEST_SHIP_DATE,
                    TOTAL_ORDER_QTY = shippingOrder.TOTAL_ORDER_QTY,
                    TOTAL_PICKED_QTY = shippingOrder.TOTAL_PICKED_QTY,
                    TRAILER_NUMBER = transportEntity.TRAILER_NUMBER
                };
                if (!string.IsNullOrEmpty(shippingOrder.ORDER_TYPE_SC))
                {
                    var sys_code_detail = _repo.Get<sys_code_detail>(s => s.SYS_CODE_TYPE == "ShippingOrderType" && s.SYS_CODE == shippingOrder.ORDER_TYPE_SC, false);
                    batchShippingListDTO.ORDER_TYPE_SC = sys_code_detail.SYS_CODE_DESCR_CH;
                }
                // The status label is fixed, because the query above only returns picked orders.
                batchShippingListDTO.ORDER_STATUS_SC = "拣货";
                batchShippingListDTO.TOTAL_SHIPPED_QTY = shippingOrder.TOTAL_SHIPPED_QTY;
                batchShippingListDTO.STOP = transportEntity.STOP;
                batchShippingListDTO.IS_EDI_SYNC = shippingOrder.IS_EDI_SYNC;
                // Pick rows are grouped by SKU_ID, SKU_NAME and EXTERNAL_LOT, with PICKED_QTY
                // summed per group. For example, two rows for the same sku and lot with 5 and 7
                // give one detail of 12.
                var listDictionary = List.GroupBy(s => new { s.SKU_ID, s.SKU_NAME, s.EXTERNAL_LOT }).ToDictionary(s => s.Key, s => s.ToList());
                foreach (var dic in listDictionary)
                {
                    var shippingDetail = dic.Value.First();
                    var sumPickedQty = dic.Value.Sum(s => s.PICKED_QTY);
                    BatchShippingDetailDTO batchShippingDetailDTO = new BatchShippingDetailDTO();
                    batchShippingDetailDTO.SKU_ID = shippingDetail.SKU_ID;
                    batchShippingDetailDTO.SKU_NAME = shippingDetail.SKU_NAME;
                    batchShippingDetailDTO.EXTERNAL_LOT = shippingDetail.EXTERNAL_LOT;
                    batchShippingDetailDTO.SUM_PICKED_QTY = sumPickedQty;
                    batchShippingListDTO.shippingDetailList.Add(batchShippingDetailDTO);
                }
                batchShippingList.Add(batchShippingListDTO);
            }
            // Sorting by STOP and then by order id gives a fixed sequence to step through. With no
            // ShippingOrderId the first order is returned; otherwise the one after it is returned.
            var orderByShipping = batchShippingList.OrderBy(s => s.STOP).ThenBy(s => s.SHIPPING_ORDER_ID).ToList();
            if (string.IsNullOrEmpty(ShippingOrderId))
            {
                return orderByShipping.First();
            }
            else
            {
                // With three orders, a current order at index 2 gives abc 2 < 3, so the first
                // order is returned; at index 0 the second is returned. An id not in the list
                // gives -1, so index + 1 also selects the first order.
                int index = orderByShipping.FindIndex(x => x.SHIPPING_ORDER_ID == ShippingOrderId);
                int abc = orderByShipping.LastIndexOf(orderByShipping.Last()); // gives last index of list
                if (abc < index + 1) // wraps around to the first item after the last one
                {
                    return orderByShipping[0];
                }
                // retrives next item
                return orderByShipping[index + 1];
            }
        }
    }
}
