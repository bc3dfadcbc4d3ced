/*
 * Reads inbound receipt lines and drives shipping orders through cancel, close and automatic
 * picking, handing the actual work to _outboundInfoService. Entry points that take a warehouse
 * config build a local container with UnityTool.GetUnityContainer(ref wh). The others use the
 * instance's unity member. Order keys arrive as JSON key arrays, plain ids or external ids, and
 * are normalised into single-element key arrays before delegation. Failures either come back as
 * ShippingResult entries or are raised as BusinessException carrying the service's error text.
 */
namespace SCM.WMS7.Service
{
    using Quantum.FrameWorkCore.BaseClass.Service;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.IService;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Quantum.Framework.WebApp;

    public partial class BaseInfoService : BaseService, IBaseInfoService, SCM.WMS7.Service.IService.IInternalBaseInfoService
    {

        /// <summary>
        /// Produces one row per receipt and SKU pair, so several detail lines for the same SKU on
        /// one receipt collapse into a single difference record.
        /// </summary>
        public List<SCM.WMS7.DTO.Api.ReceiptDetailDiffQueryDTO> SearchReceiptDetailRecevingDiffGroupSku(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters, bool excludeNoDiff = false)
        {
            var obj = SearchReceiptDetail(searchParameters).GroupBy(n => new { n.RECEIPT_ID, n.SKU_ID })
                .Select(n =>
                {
                    // Fields other than the three summed quantities are copied from the group's
                    // first detail row only, so any per-line values that differ within the group
                    // are lost.
                    var entity = WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Api.ReceiptDetailDiffQueryDTO>(n.First());
                    entity.EXPECTED_QTY = n.Sum(m => m.EXPECTED_QTY);
                    entity.RECEIVED_QTY = n.Sum(m => m.RECEIVED_QTY);
                    entity.REJECTED_QTY = n.Sum(m => m.REJECTED_QTY);
                    // The difference is what is still outstanding. For example, expected 10,
                    // received 7 and rejected 1 give a DIFF_QTY of 2, while a negative value means
                    // more was received or rejected than expected.
                    entity.DIFF_QTY = entity.EXPECTED_QTY - entity.RECEIVED_QTY - entity.REJECTED_QTY;
                    return entity;
                }).ToList();
            // When set, fully reconciled pairs with DIFF_QTY exactly 0 are dropped. Over-received
            // pairs with negative differences are kept.
            if (excludeNoDiff)
            {
                obj = obj.Where(n => n.DIFF_QTY != 0).ToList();
            }
            return obj;
        }

        public void ApiCancelShippingOrder(string keyValuesjson, SCM.RoleManage.DTO.WHConfigQueryDTO wh, string externalids = "",bool isCheck = true,bool isOmsSyncStatus = true, SCM.WMS7.DTO.Other.OperateInfo operateInfo = null)
        {
            var keyValues = new List<object[]>();
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            var result = string.Empty;

            // The JSON key list takes precedence, and external ids are consulted only when it is
            // empty. If both are empty, an empty key list is still passed on to CancelOrder.
            if (!string.IsNullOrEmpty(keyValuesjson))
            {
                keyValues = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<List<object[]>>(keyValuesjson);
            }
            else if (!string.IsNullOrEmpty(externalids))
            {
                keyValues = _outboundInfoService.GetIdByExtID(unity, externalids).Select(s => new object[] { s }).ToList();
            }

            // CancelOrder reports failure as a message string rather than throwing. Any non-empty
            // text is turned into a BusinessException here, so callers see success only when no
            // exception is raised.
            result = _outboundInfoService.CancelOrder(keyValues, unity, isCheck, operateInfo: operateInfo, isOpentrans: false, isOmsSyncStatus: isOmsSyncStatus);
            if (!string.IsNullOrEmpty(result))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result);
            }
        }

        public void CancelShippingOrderDetail(SCM.WMS7.Model.Models.shipping_order orderModel, List<SCM.WMS7.Model.Models.shipping_order_detail> orderDetails
        , bool isCheck = true, bool isWholeCancel = false)
        {
            // Unlike the warehouse-config overloads, this works against the instance's unity
            // container rather than one built for a given warehouse.
            _outboundInfoService.CancelShippingOrderDetail(unity, orderModel, orderDetails, isCheck, isWholeCancel);
        }

        public SCM.WMS7.DTO.Other.ShippingResult ClosedApiShippingOrder(string keyValuesjson, SCM.RoleManage.DTO.WHConfigQueryDTO wh, string externalids = "", string closeReason = null, SCM.WMS7.DTO.Api.UDFSettingDTO udfData = null)
        {
            var keyValues = new List<object[]>();
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            var result = string.Empty;

            if (!string.IsNullOrEmpty(keyValuesjson))
            {
                keyValues = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<List<object[]>>(keyValuesjson);
            }
            else if (!string.IsNullOrEmpty(externalids))
            {
                keyValues = _outboundInfoService.GetIdByExtID(unity, externalids).Select(s => new object[] { s }).ToList();
            }

            // The close reason and UDF data are passed through to the status update. No key
            // transformation happens beyond the id resolution above.
            var resultList = _outboundInfoService.ShippingOrderStatusUpdate(keyValues, SCM.WMS7.DTO.Enum.CommonStatus.Closed, unity, null, udfData, closeReason);
            if (resultList.Count > 0)
            {
                // Only the first result is surfaced to the caller, and null is returned when the
                // update produced no entries.
                return resultList.FirstOrDefault();
            }
            return null;
        }

        public void ClosedShippingOrder(string keyValuesjson, SCM.RoleManage.DTO.WHConfigQueryDTO wh, string externalids = "")
        {
            var keyValues = new List<object[]>();
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            var result = string.Empty;

            if (!string.IsNullOrEmpty(keyValuesjson))
            {
                keyValues = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<List<object[]>>(keyValuesjson);
            }
            else if (!string.IsNullOrEmpty(externalids))
            {
                keyValues = _outboundInfoService.GetIdByExtID(unity, externalids).Select(s => new object[] { s }).ToList();
            }

            // Without a close reason or UDF data, this is the plain close used by internal
            // callers.
            var resultList = _outboundInfoService.ShippingOrderStatusUpdate(keyValues, SCM.WMS7.DTO.Enum.CommonStatus.Closed, unity);
            if (resultList.Count > 0)
            {
                // Any returned entry is treated as a failure, and only the first entry's ERROR_MSG
                // reaches the caller.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(resultList.FirstOrDefault().ERROR_MSG);
            }
        }

        /// <summary>
        /// 批量关闭出库单
        /// </summary>
        /// <param name="IsExOrderId">订单参数传入ExOrderId</param>
        public List<SCM.WMS7.DTO.Other.ShippingResult> BatchCloseShippingOrder(List<string> listIds, bool IsExOrderId = false, string reason = null)
        {
            // An empty id list is rejected up front with a localised message, before any lookup is
            // made.
            if (listIds.IsEmpty())
            {
                throw new Exception(Quantum.FrameWorkCore.WebUI.C.R("订单参数不能为空!"));
            }

            List<object[]> keyValues;

            if (IsExOrderId)
            {
                //获取ID
                keyValues = new List<object[]>();

                foreach (string externalId in listIds)
                {
                    // Each external id is resolved separately. One external id may map to several
                    // internal ids, and ids with no match are skipped silently rather than failing
                    // the batch.
                    List<string> ids = _outboundInfoService.GetIdByExtID(unity, externalId);
                    if (ids != null && ids.Any())
                        keyValues.AddRange(ids.Select(s => new object[] { s }).ToList());
                }
            }
            else
            {
                // Internal ids are taken as given, with no existence check at this point.
                keyValues = listIds.Select(d => new object[] { d }).ToList();
            }

            // After external id resolution this catches the case where none of the supplied
            // external ids matched an order. It also runs on the internal id path.
            if (keyValues.IsEmpty())
            {
                throw new Exception(Quantum.FrameWorkCore.WebUI.C.R("参数中的订单不存在!"));
            }

            // Returns the per-order results from the status update instead of throwing, so the
            // caller decides how to report partial failures.
            return _outboundInfoService.ShippingOrderStatusUpdate(keyValues, SCM.WMS7.DTO.Enum.CommonStatus.Closed, unity, null, null, reason);
        }

        /// <summary>
        /// 批量取消出库单
        /// </summary>
        /// <param name="IsExOrderId">订单参数传入ExOrderId</param>
        public List<SCM.WMS7.DTO.Other.ShippingResult> BatchCancelShippingOrder(List<string> listIds, bool IsExOrderId = false, string reason = null)
        {
            if (listIds.IsEmpty())
            {
                throw new Exception(Quantum.FrameWorkCore.WebUI.C.R("订单参数不能为空!"));
            }

            List<object[]> keyValues;

            if (IsExOrderId)
            {
                //获取ID
                keyValues = new List<object[]>();

                foreach (string externalId in listIds)
                {
                    List<string> ids = _outboundInfoService.GetIdByExtID(unity, externalId);
                    if (ids != null && ids.Any())
                        keyValues.AddRange(ids.Select(s => new object[] { s }).ToList());
                }
            }
            else
            {
                keyValues = listIds.Select(d => new object[] { d }).ToList();
            }

            if (keyValues.IsEmpty())
            {
                throw new Exception(Quantum.FrameWorkCore.WebUI.C.R("参数中的订单不存在!"));
            }

            // Uses the same key handling as BatchCloseShippingOrder but requests the Cancelled
            // status.
            return _outboundInfoService.ShippingOrderStatusUpdate(keyValues, SCM.WMS7.DTO.Enum.CommonStatus.Cancelled, unity, reason);
        }

        #region 自动分配出库库存

        public void AutoPick(string shippingorderids, SCM.RoleManage.DTO.WHConfigQueryDTO wh, string externalids = "")
        {
            var result = string.Empty;
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);

            if (string.IsNullOrEmpty(shippingorderids) && !string.IsNullOrEmpty(externalids))
            {
                // External ids are resolved through _outboundInfoService, as in the other methods.
                // If nothing matches, shippingorderids stays empty and is
                // passed on as is.
                var keyValues = _outboundInfoService.GetIdByExtID(unity, externalids).ToArray();
                if (keyValues.Length > 0)
                {
                    shippingorderids = string.Join(",", keyValues);
                }
            }

            // Ids are passed on as a single comma-joined string. For example, external ids
            // resolving to A1 and A2 become "A1,A2".
            var resultList = _outboundInfoService.AutoPick(shippingorderids, wh);

            // Nothing is raised unless at least one entry has IS_OK "N". An all-success or empty
            // result list completes silently.
            if (resultList.Count > 0 && resultList.FirstOrDefault(s => s.IS_OK == "N") != null)
            {

                // Mixed outcome: some orders picked and some did not. The first failure's message
                // is prefixed with the localised WebApiService_000016 text so the partial success
                // is distinguishable.
                if (resultList.Count > 0 && resultList.FirstOrDefault(s => s.IS_OK == "Y") != null)
                {
                    string message = resultList.FirstOrDefault(s => s.IS_OK == "N").ERROR_MSG;
                    result = Quantum.FrameWorkCore.WebUI.C.R("WebApiService_000016") + message;
                }
                else if (resultList.Count > 0)
                {
                    // Here every entry failed, so the first entry's own error message is reported
                    // as is.
                    result = resultList[0].ERROR_MSG;
                }
            }
            if (!string.IsNullOrEmpty(result))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result);
            }
        }

        /// <summary>
        /// Flattens the allocation map, in which each order detail line maps to the inventory rows
        /// chosen for it with the quantity taken from each, into one pick detail per line and
        /// inventory pair.
        /// </summary>
        private List<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO> BuildPickInfo(string shippingOrderId, Dictionary<SCM.WMS7.Model.Models.v_shipping_detail_list, Dictionary<SCM.WMS7.DTO.Query.VInventoryQueryDTO, decimal>> processData)
        {
            List<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO> list = new List<DTO.Query.ShippingPickDetailQueryDTO>();

            //构建出库拣配详细信息集合
            foreach (var item in processData)
            {
                var so = item.Key;
                foreach (var item1 in item.Value)
                {
                    var vInventory = item1.Key;
                    // Pack and unit data come from the order line, while owner, SKU, location,
                    // lot, LPN and case come from the inventory row. Allocated quantity is the
                    // inner dictionary value, and a missing PACK_QTY becomes 0.
                    list.Add(new SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO()
                    {
                        WH_ID = so.WH_ID,
                        SHIPPING_ORDER_ID = shippingOrderId,
                        ORDER_LINE_ID = so.LINE_ID,
                        ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.New.ToString(),
                        OWNER_ID = vInventory.OWNER_ID,
                        SKU_ID = vInventory.SKU_ID,
                        SKU_NAME = vInventory.SKU_NAME,
                        PACK_ID = so.PACK_ID,
                        PACK_QTY = so.PACK_QTY.GetValueOrDefault(),
                        UOM_ID = so.UOM_ID,
                        EA_UOM_ID = so.EA_UOM_ID,
                        ALLOCATED_QTY = item1.Value,
                        LOC = vInventory.LOC,
                        LOT = vInventory.LOT,
                        KEY_LOT = vInventory.KEY_LOT,
                        LPN_ID = vInventory.LPN_ID,
                        CASE_ID = vInventory.CASE_ID
                    });
                }
            }
            // An empty allocation map yields an empty list. Every row starts in the New status and
            // carries the same shipping order id.
            return list;
        }
        #endregion
    }
}
