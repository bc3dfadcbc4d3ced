/*
 * Ships picked outbound orders and then books the shipped quantities back in as a receipt, one
 * receipt per wave. ShippingAndReceving loads pick rows, ships their orders and passes the order
 * ids to GenralReceiptInfoByQuery. That method takes the shipment history rows not yet flagged in
 * SDH_UDF7, groups their pick rows by wave and hands each wave to CreateReceiptAndReceving.
 * CreateReceiptAndReceving builds a receipt DTO through BuildReceiptInfoByShippingHistory, either
 * appends the lines to the wave's existing receipt or creates a new one, and then receives the
 * open lines. ToGroupByFieldIds is a separate generic helper that merges rows sharing key fields
 * and sums their quantity properties.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JALROTORService : BaseService, IAppService
    {
        /// <summary>
        /// 按指定字段分组并合并数量
        /// </summary>
        public List<T> ToGroupByFieldIds<T>(List<T> data, List<string> groupFieldIds)
        where T : class, new()
        {
            // With null or empty data, or no grouping fields, the same list reference comes back
            // unchanged.
            if (data == null || data.Count == 0 || groupFieldIds == null || !groupFieldIds.Any())
            {
                return data;
            }
            var newSource = new List<T>();
            var dic = new Dictionary<string, List<T>>();
            var keys = groupFieldIds.ToArray();
            foreach (var item in data)
            {
                // Extend fills temp from item with the key field names passed in, and
                // GenerateUniqueKey over temp produces the string that decides which bucket the
                // row joins.
                var temp = new T();
                SCM.WMS7.DTO.AutoMapper.Extend(temp, item, string.Empty, false, null, keys);
                var keyVaule = CommonMethod.GenerateUniqueKey(temp);
                if (!dic.ContainsKey(keyVaule))
                {
                    dic.Add(keyVaule, new List<T>());
                }
                dic[keyVaule].Add(item);
            }

            // PACK_QTY is left out of the sum, so the merged row keeps the value copied from the
            // group's first row.
            var novaildFields = new List<string>() { "PACK_QTY" };

            // Only properties named with a _QTY suffix and typed decimal or decimal? are summed.
            var allKeys = typeof(T).GetProperties()
            .Where(n => n.Name.EndsWith("_QTY")
            && (n.PropertyType == typeof(decimal) || n.PropertyType == typeof(decimal?)) && !novaildFields.Contains(n.Name)).ToList();

            foreach (var item in dic)
            {
                var first = item.Value.First();
                var newmodel = new T();
                // Every field that is not summed is taken from the first row of the group.
                SCM.WMS7.DTO.AutoMapper.Extend(newmodel, first, "");
                foreach (var field in allKeys)
                {
                    decimal value = 0;
                    foreach (var detail in item.Value)
                    {
                        var itemValue = field.GetValue(detail);
                        // Null values are skipped. For example, three rows with 2, null and 3 sum
                        // to 5.
                        if (itemValue != null && !string.IsNullOrEmpty(itemValue.ToString()))
                        {
                            value += (decimal)field.GetValue(detail);
                        }
                    }
                    // The sum is always written, so a nullable quantity that was null on every row
                    // of the group becomes 0 rather than null.
                    field.SetValue(newmodel, value);
                }
                newSource.Add(newmodel);
            }

            // A new list is returned, and the caller's list is not modified.
            data = newSource;
            return data;
        }


        /// <summary>
        /// 发货、入库、收货
        /// </summary>
        public void ShippingAndReceving(SearchParameters seach)
        {
            // Only the page selected by the search parameters is processed in one call.
            var pickMaster = _repo.GetByPage<v_shipping_pick_list>(seach).ToList();

            if (pickMaster == null || !pickMaster.Any())
            {
                LogEx.LogInfo( "出库单拣货明细不存在".R());
                return;
            }
            LogEx.LogInfo($"查询到拣货明细:[{pickMaster.Count}]条");
            var shippingAppSvr =  _unity.Resolve< ShippingOrderAppService> ();
            var orderIds = pickMaster.Select(d => d.SHIPPING_ORDER_ID).Distinct().ToList();
            // All distinct orders are shipped in one batch, and each result is logged per order.
            var shippedResult =   shippingAppSvr.ShippedExecute(orderIds , true );
            foreach (var item in shippedResult)
            {
                if (item.IS_OK == "Y")
                {
                    LogEx.LogInfo($"订单:{item.DATA_ID}发货成功");
                }
                else
                {
                    LogEx.LogError($"订单:{item.DATA_ID}发货失败-原因{item.ERROR_MSG}");
                }
            }
            // The receipt step runs for every order id, including those whose shipping result was
            // not "Y".
            LogEx.LogInfo($"开始入库收货{string.Join(",", orderIds)}");
            GenralReceiptInfoByQuery(orderIds);
            LogEx.LogInfo($"入库收货完成");
        }


        public void GenralReceiptInfoByQuery(List<string> OrderIds)
        {
            // Rows already flagged "Y" in SDH_UDF7 are excluded, so each history row is turned
            // into receipt lines only once across runs.
            var shippingHistory = _repo.GetByQuery<shipping_detail_history>(d => OrderIds.Contains(d.SHIPPING_ORDER_ID) && d.SDH_UDF7 != "Y", true);
            if (shippingHistory == null || !shippingHistory.Any())
            {
                LogEx.LogInfo($"订单{string.Join("|", OrderIds)}发货明细没有可入库的记录");
                return;
            }
            var allPickIDs = shippingHistory.Select(n => n.PICK_ID).Distinct().ToList();
            // The pick view rows supply the wave id used for grouping, plus the LPN, case and
            // PICK_UDF6 values used later in the receipt lines.
            var orderPickDetails = _repo.GetByIDs<v_shipping_pick_list>(n => n.PICK_ID, allPickIDs);

            var wh = _unity.Resolve<WHConfigQueryDTO>();
            var inboundService = _unity.Resolve<InboundInfoService>();
            var receiptAppService = _unity.Resolve< ReceiptAppService>();
            foreach (var waveorder in orderPickDetails.GroupBy(n => n.WAVE_ID))
            {
                try
                {
                    // Picks without a wave are skipped, and their history rows stay unflagged.
                    if (string.IsNullOrEmpty(waveorder.Key))
                    {
                        LogEx.LogError($"订单波次单号为空");
                        continue;
                    }
                    LogEx.LogInfo($"开始执行波次单{waveorder.Key}");
                    var currentPickIds = waveorder.Select(d => d.PICK_ID).Distinct().ToList();
                    // Only the history rows belonging to this wave's picks go into its receipt.
                    var deals = shippingHistory.Where(d => currentPickIds.Contains(d.PICK_ID)).ToList();
                    LogEx.LogInfo($"拣货明细：{string.Join("|", currentPickIds)}开始入库收货");
                    CreateReceiptAndReceving(deals, waveorder.ToList(), wh, inboundService, receiptAppService, waveorder.Key);
                    // Rows are flagged and committed per wave, after receipt creation and
                    // receiving. If a wave throws, its rows stay unflagged and are picked up again
                    // by the next query, while earlier waves remain committed.
                    deals.ForEach(d => d.SDH_UDF7 = "Y");
                    _unitofWork.Commit();
                }
                catch (Exception ex)
                {
                    // The exception is logged and the loop carries on with the next wave.
                    LogEx.LogInfo($"订单{waveorder.Key}执行有误");
                    LogEx.LogError(ex);
                }
            }
        }



        private void CreateReceiptAndReceving( List<shipping_detail_history> sdhs,
        List<v_shipping_pick_list> orderPickDetails, WHConfigQueryDTO wh, InboundInfoService inboundService, ReceiptAppService receiptAppService, string wave)
        {
            #region 入库收货
            // A receipt is keyed by type YPRK plus the wave id as external id, so later runs for
            // the same wave append to the same receipt.
            var receiptType = "YPRK";
            var receiptModel =
            _repo.Get<receipt>(x => x.RECEIPT_TYPE_SC == receiptType && x.EXTERNAL_RECEIPT_ID == wave);
            // The owner is taken from the first pick row of the wave.
            var receiptDTO = BuildReceiptInfoByShippingHistory(receiptModel, sdhs, orderPickDetails, receiptType, wave, wh.WH_GID, orderPickDetails.FirstOrDefault().OWNER_ID);
            LogEx.LogInfo($"发货明细生成入库信息{receiptDTO.JsonSerializer()}");

            List<receipt_detail> receiptDetails;

            if (receiptModel != null)
            {
                // If the receipt already exists and there are no new lines, the method stops
                // without receiving anything.
                if (receiptDTO.ReceiptDetailList == null || receiptDTO.ReceiptDetailList.Count == 0)
                {
                    LogEx.LogInfo($"没有可添加的入库明细:{receiptDTO.JsonSerializer()}");
                    return;
                }
                // A fully received receipt is reopened as PartReceived and committed before new
                // lines are saved to it.
                if (receiptModel.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                {
                    receiptModel.RECEIPT_STATUS_SC = ReceiptStatus.PartReceived;
                    _unitofWork.Commit();
                }
                var details = new List<object>();

                receiptDTO.RECEIPT_ID = receiptModel.RECEIPT_ID;
                receiptDTO.ReceiptDetailList.ForEach(d =>
                {
                    d.RECEIPT_ID = receiptModel.RECEIPT_ID;
                    details.Add(d);
                });

                // Each error entry is a list, and its second element holds the message that is
                // logged.
                var errorResult = inboundService.SaveReceiptDetail("", details, receiptModel, _unity, _unitofWork, null);
                if (errorResult.Any())
                {
                    LogEx.LogInfo($"入库单{receiptDTO.RECEIPT_ID}创建失败:{Convert.ToString((errorResult[0] as List<object>)[1])}");
                    return;
                }
                _unitofWork.Commit();
            }
            else
            {
                // A new receipt is created from the DTO. If any result has IS_OK "N", the method
                // stops before receiving.
                var result = receiptAppService.CreateReceiptAsPossible(new List<ReceiptEditDTO> { receiptDTO });
                if (result.Any(x => x.IS_OK == "N"))
                {
                    LogEx.LogInfo($"入库单{receiptDTO.RECEIPT_ID}创建失败:{result.FirstOrDefault(x => x.IS_OK == "N").ERROR_MSG}");
                    return;
                }
            }

            // All lines of the receipt that are not yet Received are collected, including lines
            // left open by earlier runs.
            receiptDetails = _repo.GetByQuery<receipt_detail>(d => d.RECEIPT_ID == receiptDTO.RECEIPT_ID && d.RECEIPT_STATUS_SC != ReceiptStatus.Received, true);

            if (receiptDetails != null && receiptDetails.Any())
            {
                var rdhs = _unity.Resolve<ReceivingProcessor>().GenerateRDH(receiptDetails);
                // When this setting names a location that exists and is active, every receiving
                // row is redirected to it. Otherwise the LOC produced by GenerateRDH is kept.
                string locId = CacheSysSetting.GetSettingValue(_unity, "SYS-jalrotor-10002");
                if (!string.IsNullOrEmpty(locId))
                {
                    var locationModel = _repo.GetByID<location>(locId);
                    if (locationModel != null)
                    {
                        if ("Y" == locationModel.IS_ACTIVE)
                        {
                            rdhs.ForEach(n => n.LOC = locationModel.LOC);
                        }
                    }
                }
                LogEx.LogInfo($"开始收货{rdhs.JsonSerializer()}");
                receiptAppService.ReceivingAsPossible(rdhs, null, null, false, true);
            }

            LogEx.LogInfo($"入库单{receiptDTO.RECEIPT_ID}入库收货完成");
            #endregion
        }

        private ReceiptEditDTO BuildReceiptInfoByShippingHistory(receipt receiptModel,
        List<shipping_detail_history> sdhs,
List<v_shipping_pick_list> orderPickDetails, string receiptType, string WaveID, string whID, string OwnerID)
        {
            decimal LineID = 0;

            ReceiptEditDTO returnModel = new ReceiptEditDTO();

            if (receiptModel == null)
            {
                returnModel.EXTERNAL_RECEIPT_ID = WaveID;
                // An empty receipt type falls back to "10".
                returnModel.RECEIPT_TYPE_SC = string.IsNullOrEmpty(receiptType) ? "10" : receiptType;
                returnModel.WH_ID = _whModel.WH_GID;
                returnModel.OWNER_ID = OwnerID;
            }
            else
            {
                var allDetails = _repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptModel.RECEIPT_ID, true);
                if (allDetails.Any())
                {
                    LineID = allDetails.Max(n => n.LINE_ID);

                }
                // For an existing receipt, the header is mapped from the stored row, and its
                // RECEIPT_ID identifies the receipt the new lines are added to.
                returnModel = WmsAutoMapper.Mapper.Map<receipt, ReceiptEditDTO>(receiptModel);
            }
            var orderIDs = sdhs.Select(d => d.SHIPPING_ORDER_ID).Distinct().ToList();
            // shipping_udf rows are loaded once for all orders. Each line gets its order's
            // SO_UDF13 as LOT_ATTR13, or null if no row matches.
            var udf13s = _repo.GetByQuery<shipping_udf>(d => orderIDs.Contains(d.SHIPPING_ORDER_ID), true);
            foreach (var orderDetail in sdhs)
            {
                // The pick row is matched by PICK_ID and supplies the LPN, case and lot attribute
                // 06.
                var pick = orderPickDetails.FirstOrDefault(d => d.PICK_ID == orderDetail.PICK_ID);
                var detail = new ReceiptDetailEditDTO();
                detail = WmsAutoMapper.Mapper.Map<shipping_detail_history, ReceiptDetailEditDTO>(orderDetail);
                detail.EXTERNAL_RECEIPT_ID = WaveID;
                detail.LOT_ATTR06 = pick.PICK_UDF6;

                detail.LPN_ID = pick.TO_LPN_ID;
                detail.CASE_ID = pick.TO_CASE_ID;
                detail.LOC = orderDetail.TO_LOC;
                detail.RD_UDF1 = orderDetail.SHIPPING_ORDER_ID;
                detail.RD_UDF2 = orderDetail.SDH_UDF2;
                detail.RD_UDF3 = orderDetail.SDH_UDF3;
                detail.RD_UDF4 = orderDetail.SDH_UDF4;
                detail.RD_UDF5 = orderDetail.SDH_UDF5;
                detail.RD_UDF6 = orderDetail.SDH_UDF6;
                // SDH_UDF7 is copied before the caller sets it to "Y", so here it still holds the
                // unflagged value.
                detail.RD_UDF7 = orderDetail.SDH_UDF7;
                detail.RD_UDF8 = orderDetail.SDH_UDF8;
                detail.RD_UDF9 = orderDetail.SDH_UDF9;
                detail.RD_UDF10 = orderDetail.SDH_UDF10;
                // EXPECTED_QTY turns a null shipped quantity into 0, while ORIGINAL_QTY keeps the
                // null.
                detail.EXPECTED_QTY = orderDetail.SHIPPED_QTY.GetValueOrDefault();
                detail.ORIGINAL_QTY = orderDetail.SHIPPED_QTY;
                detail.LOT_ATTR13 = udf13s.FirstOrDefault(d => d.SHIPPING_ORDER_ID == orderDetail.SHIPPING_ORDER_ID)?.SO_UDF13;
                LineID += 1;
                detail.LINE_ID = LineID;

                returnModel.ReceiptDetailList.Add(detail);
            }
            return returnModel;
        }

    }

}
