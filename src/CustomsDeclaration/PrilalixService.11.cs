/*
 * Builds shipping orders from receipt data and reads shipping orders back as list rows or grouped
 * batch summaries. CreateShippingOrderInfo fills a header and one detail line from the receipt
 * view, the receipt, a receipt history row and the caller's lot values. It then creates the order
 * through a resolved IShippingOrderService, runs ProcessHistoryUdf on the history row, and commits
 * both together. The two query methods map shipping list rows into DTOs or anonymous summaries.
 * The batch query fetches every matching row, groups and counts them in memory, and then pages the
 * grouped result.
 */
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Utility.Sugar;
using SCM.Contract.Common.Constants;
using SCM.Contract.Common.Enums;
using SCM.Contract.Common.Logger;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.DispatchOrderWeightVolume;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.NewbieOrder;
using SCM.WMS7.DTO.OutBoundOperationExecution;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.BatchShippingOrder;
using SCM.WMS7.DTO.Query.UnshippingOrderTask;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Conts;
using SCM.WMS7.Service.Extensions;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Validation.ShippingOrder;
using SCM.WMS7.DTO.Query.InnerWorkmanShipViewInfo;
using SCM.Contract.WMS7;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PrilalixService : BaseService, IPrilalixService
    {
        /// <summary>
        /// Returns nothing and creates exactly one detail line; any of the three lookups may find
        /// no row, so every copied field uses null-conditional access and comes out null instead of
        /// throwing.
        /// </summary>
        public void CreateShippingOrderInfo(string ownerId, string externalReceiptId2, string receiptId, decimal lineId, string orderTypeSc, string skuId, string returnReasonCode, string returnReasonName, string vendorId, decimal orderQty, LotAttributeEditDTO lot, string loc, string guid)
        {
            #region pn
            // Gathers the lookup keys into one object so the repository predicates below read them
            // from a single place.
            var pn = new
            {
                receiptId = receiptId,
                lineId = lineId,
                guid = guid,
                
            };
            #endregion
            var skuOwnerId = GetSkuOwnerId(ownerId);
            #region DB cache
            // The receipt view row is keyed by receipt and line, the receipt by id alone, and the
            // history row only by guid.
            var v_receipt_detail = _repo.Get<v_receipt_detail_list>(p => p.RECEIPT_ID == pn.receiptId && p.LINE_ID == pn.lineId);
            var receipt=_repo.Get<receipt>(p => p.RECEIPT_ID == pn.receiptId);
            var receipt_detail_history = _repo.Get<receipt_detail_history>(p => p.GUID == pn.guid);
            #endregion
            var shippingOrderEditDTO = new ShippingOrderEditDTO();
            shippingOrderEditDTO.OWNER_ID = ownerId;
            shippingOrderEditDTO.SKU_OWNER_ID = skuOwnerId;
            shippingOrderEditDTO.ORDER_TYPE_SC = orderTypeSc;
            shippingOrderEditDTO.EXTERNAL_ORDER_ID2 = externalReceiptId2;
            // The receipt's PO_ID becomes the order's SO_ID, which the batch query later groups
            // on; it is null when no receipt is found.
            shippingOrderEditDTO.SO_ID = receipt?.PO_ID;
            shippingOrderEditDTO.RETURN_VENDOR_ID = vendorId;

            // Builds "code-name" from the two reason arguments; with code "A1" and name "X" the
            // group is "A1-X", and with both null it is "-".
            shippingOrderEditDTO.ORDER_GROUP = $"{returnReasonCode}-{returnReasonName}";
            shippingOrderEditDTO.ORDER_STATUS_SC = OrderStatus.New.ToString();
            if (_udfSetting != null)
            {
                // Applies the UDF settings with the "SO_" prefix before SO_UDF7 is assigned, so
                // the assignment below overwrites anything Extend put in SO_UDF7.
                shippingOrderEditDTO.Extend(_udfSetting, "SO_");
            }

            // Joins receipt view UDF2 and UDF3 with a dash; the batch query keeps only the text
            // after the first dash when grouping.
            shippingOrderEditDTO.SO_UDF7 = $"{v_receipt_detail?.RD_UDF2}-{v_receipt_detail?.RD_UDF3}";
            shippingOrderEditDTO.ShippingOrderDetailList = new List<ShippingOrderDetailEditDTO>();
            var shippingOrderDetail = new ShippingOrderDetailEditDTO();
            shippingOrderDetail.ORIGINAL_QTY = orderQty;
            shippingOrderDetail.ORDER_QTY = orderQty;
            shippingOrderDetail.OWNER_ID = ownerId;
            shippingOrderDetail.SKU_OWNER_ID = skuOwnerId;
            shippingOrderDetail.SKU_ID = skuId;
            shippingOrderDetail.LOC = loc;
            shippingOrderDetail.ORDER_STATUS_SC = OrderStatus.New.ToString();
            //批属性
            shippingOrderDetail.LOT_ATTR01 = lot?.LOT_ATTR01;
            // Attributes 02 to 06 come from the receipt history row, while attribute 01 and both
            // dates come from the lot argument.
            shippingOrderDetail.LOT_ATTR02 = receipt_detail_history?.LOT_ATTR02;
            shippingOrderDetail.LOT_ATTR03 = receipt_detail_history?.LOT_ATTR03;
            shippingOrderDetail.LOT_ATTR04 = receipt_detail_history?.LOT_ATTR04;
            shippingOrderDetail.LOT_ATTR05 = receipt_detail_history?.LOT_ATTR05;
            shippingOrderDetail.LOT_ATTR06 = receipt_detail_history?.LOT_ATTR06;
            shippingOrderDetail.PRODUCE_DATE = lot?.PRODUCE_DATE;
            shippingOrderDetail.EXPIRE_DATE = lot?.EXPIRE_DATE;
            shippingOrderDetail.SOD_UDF2 = v_receipt_detail?.RD_UDF5;
            shippingOrderDetail.SOD_UDF3 = v_receipt_detail?.RD_UDF6;
            shippingOrderDetail.SOD_UDF4 = v_receipt_detail?.RD_UDF7;
            shippingOrderDetail.SOD_UDF5 = receipt_detail_history?.RDH_UDF9;
            shippingOrderDetail.SOD_UDF6 = receipt_detail_history?.RDH_UDF10;
            shippingOrderDetail.EXTERNAL_LINE_ID = v_receipt_detail?.EXTERNAL_LINE_ID;
            shippingOrderEditDTO.ShippingOrderDetailList.Add(shippingOrderDetail);
            var shippingOrderService = _unity.Resolve<IShippingOrderService>();

            //因为是从收货操作执行调过来的，放在同一个事务里，出库单头变更不自动提交
            shippingOrderService.SetIsAutoCommit(false);

            // CreateOrder and ProcessHistoryUdf both run while auto-commit is off, and the single
            // Commit after re-enabling persists them together; an exception in either call skips
            // both the re-enable and the commit.
            shippingOrderService.CreateOrder(shippingOrderEditDTO);
            ProcessHistoryUdf(receipt_detail_history);
            shippingOrderService.SetIsAutoCommit(true);
            shippingOrderService.Commit();
        }
        /// <summary>
        /// Maps the shipping service's list rows to DTOs and adds to each one the number of its
        /// detail lines.
        /// </summary>
        public List<ShippingOrderQueryDTO> GetShippingOrderByQuery(SearchParameters searchParameters)
        {
            var dbShippingOrderList = _unity.Resolve<IShippingOrderService>().GetShippingOrderByQuery(searchParameters);
            // A null or empty result returns an empty list, so callers never receive null.
            if (dbShippingOrderList == null || !dbShippingOrderList.Any())
            {
                return new List<ShippingOrderQueryDTO>();
            }
            var dto = WmsAutoMapper.Mapper.Map<List<v_shipping_list>, List<ShippingOrderQueryDTO>>(dbShippingOrderList);
            var orderIds = dto.Select(p => p.SHIPPING_ORDER_ID).ToList();
            //明细行数
            var soLineCounts = _repo.GetQueryableByQuery<shipping_order_detail>(p => orderIds.Contains(p.SHIPPING_ORDER_ID)).Select(p => new { p.SHIPPING_ORDER_ID, p.LINE_ID }).ToList().GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(p => p.Key, v => v.Count());
            // Each LINE_COUNT is the number of detail rows for that order; for example, rows with
            // line ids 1, 2 and 3 give 3. Orders with no detail rows keep the DTO's default value.
            foreach (var item in dto)
            {
                if (soLineCounts.ContainsKey(item.SHIPPING_ORDER_ID))
                {
                    item.LINE_COUNT = soLineCounts[item.SHIPPING_ORDER_ID];
                }
            }
            return dto;
        }

        /// <summary>
        /// Returns one summary per group of orders, paged after grouping. Paging must happen after
        /// grouping because one group can span many underlying rows.
        /// </summary>
        public List<object> GetLargeBatchShippingOrderByQuery(SearchParameters searchParameters)
        {
            var orderService = _unity.Resolve<IShippingOrderService>();
            #region 解除分页
            // The caller's paging values are saved and then overwritten. The searchParameters
            // object still holds page size 9999 and page 1 after this method returns.
            var saveOrderPageSize = searchParameters.PageInfo.PageSize;
            var saveOrderCurrentPage = searchParameters.PageInfo.CurrentPage;
            searchParameters.PageInfo.PageSize = 9999;
            searchParameters.PageInfo.CurrentPage = 1;
            #endregion

            //出库单列表查询
            var orderModelList = _repo.GetByPage<v_shipping_list>(searchParameters).ToList();
            // No matching rows means an empty list is returned before any code tables or details
            // are loaded.
            if (orderModelList == null || !orderModelList.Any())
            {
                return new List<object>();
            }

            #region 获取大批出库单的出库单单号和订单明细
            // Status codes are ordered ascending by SEQ_NO. This order is used below to step a
            // mixed group's status back by one.
            SysCodeSetting orderTypeList = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_TYPE, _unity);
            SysCodeSetting orderStatusService = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, _unity);
            List<string> orderStatusModelsAsc = orderStatusService.Details.OrderBy(s => s.SEQ_NO).Select(s => s.SYS_CODE).ToList();

            // The three distinct sets are matched independently, so the query can return rows
            // whose combination matches no group here. FilterOrderByGroup narrows these rows per
            // group later.
            var soIds = orderModelList.Select(k => k.SO_ID).Distinct();
            var orderTypeScs = orderModelList.Select(k => k.ORDER_TYPE_SC).Distinct();
            var orderGroups = orderModelList.Select(k => k.ORDER_GROUP).Distinct();

            //大批订单主表
            var largeBatchOrderModelList =
                _repo.GetByQuery<v_shipping_list>(p => soIds.Contains(p.SO_ID) &&
                orderTypeScs.Contains(p.ORDER_TYPE_SC) &&
                orderGroups.Contains(p.ORDER_GROUP), true, false);

            //出库单单号
            var largeBatchshippingOrderIds = largeBatchOrderModelList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

            //大批订单明细
            var largeBatchOrderDetailModelList = _repo.GetByQuery<v_shipping_detail_list>(sod => largeBatchshippingOrderIds.Contains(sod.SHIPPING_ORDER_ID), true, false).ToList();
            #endregion

            // The UDF6 and UDF7 keys keep only the text after the first dash, so "A1-X" groups as
            // "X". A value without a dash has IndexOf -1, so Substring(0) keeps it whole, and null
            // or blank values stay as they are.
            var resModel = orderModelList.GroupBy(s => new
            {
                s.SO_ID,
                s.ORDER_TYPE_SC,
                s.ORDER_GROUP,
                SO_UDF6 = !string.IsNullOrWhiteSpace(s.SO_UDF6) ? s.SO_UDF6.Substring(s.SO_UDF6.IndexOf('-') + 1) : s.SO_UDF6, //-号前是退货原因编号，后面是名字,
                SO_UDF7 = !string.IsNullOrWhiteSpace(s.SO_UDF7) ? s.SO_UDF7.Substring(s.SO_UDF7.IndexOf('-') + 1) : s.SO_UDF7, //-号前是PO类型编号，后面是名字
            })
                  .Select(o =>
                  {
                      // The newest order in the group supplies CREATED_DATE and SO_UDF9 for the
                      // summary.
                      var latestShippingOrder = o.OrderByDescending(s => s.CREATED_DATE).FirstOrDefault();
                      // Max compares the status codes as strings. When the group holds more than
                      // one status, the result steps back one place in SEQ_NO order: with
                      // ascending [A, B, C] and a string maximum of C, it becomes B. A code
                      // missing from the list gives index -1, which is clamped to the first code.
                      var currentMaxStatus = o.Max(s => s.ORDER_STATUS_SC).ToString();
                      if (o.Select(s => s.ORDER_STATUS_SC).Distinct().Count() > 1)
                      {
                          var currentMaxStatusIndex = orderStatusModelsAsc.FindIndex(p => p == currentMaxStatus);
                          currentMaxStatus = orderStatusModelsAsc[(currentMaxStatusIndex - 1) < 0 ? 0 : (currentMaxStatusIndex - 1)];
                      }
                      // Counts are taken from the wider batch rows for this group, not only from
                      // the rows on the current page of the original query.
                      var currentLargeBatchOrderModelList = largeBatchOrderModelList.Where(FilterOrderByGroup(o.Key)).ToList();

                      var currentLargeBatchshippingOrderIds = currentLargeBatchOrderModelList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

                      var currentLargeBatchOrderDetailModelList = largeBatchOrderDetailModelList.Where(p => currentLargeBatchshippingOrderIds.Contains(p.SHIPPING_ORDER_ID)).ToList();

                      return new
                      {
                          SHIPPING_ORDER_IDS = o.Select(d=>d.SHIPPING_ORDER_ID),
                          so_id = o.Key.SO_ID,
                          so_udf9 = latestShippingOrder?.SO_UDF9 != null && latestShippingOrder.SO_UDF9.Contains('|') ? latestShippingOrder.SO_UDF9.Substring(0, latestShippingOrder.SO_UDF9.LastIndexOf('|')) : latestShippingOrder?.SO_UDF9,
                          order_type_sc = o.Key.ORDER_TYPE_SC,
                          order_type_sc_name = orderTypeList.GetDetailName(o.Key.ORDER_TYPE_SC),
                          order_group = o.Key.ORDER_GROUP,
                          max_order_status_sc = currentMaxStatus,
                          max_order_status_sc_name = orderStatusService.GetDetailName(currentMaxStatus),
                          CREATED_DATE = latestShippingOrder?.CREATED_DATE,
                          so_udf6 = o.Key.SO_UDF6,
                          so_udf7 = o.Key.SO_UDF7,
                          closed_line_count = currentLargeBatchOrderModelList.Where(FilterOrderStatusSC()).Count(),
                          all_line_count = currentLargeBatchOrderModelList.Count,
                          //关闭状态的明细行的sku数
                          closed_sku_count = currentLargeBatchOrderDetailModelList.Where(FilterOrderDetailStatusSC()).Select(s => s.SKU_ID).Distinct().Count(),
                          //所有明细行的sku数
                          all_sku_count = currentLargeBatchOrderDetailModelList.Select(s => s.SKU_ID).Distinct().Count(),
                          //关闭状态的明细总行数
                          closed_all_count= currentLargeBatchOrderDetailModelList.Where(FilterOrderDetailStatusSC()).Count(),
                          all_count = currentLargeBatchOrderDetailModelList.Count
                      };
                  })
                .OrderBy(s => s.CREATED_DATE)
                .Skip((saveOrderCurrentPage - 1) * saveOrderPageSize).Take(saveOrderPageSize)
                .ToList<object>();

            // The anonymous summaries are returned as a list of object, so their property names
            // are the only contract callers see.
            return resModel;
        }
    }
}
