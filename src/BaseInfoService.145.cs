/*
 * Ships a picked outbound order by SKU after checking scanned quantities, then returns the outcome
 * as a serialized WebApiResult. SerialShipBySku finds the order by id or external id and checks
 * its status and, optionally, its requested ship date. It then loads the order's pick rows and
 * checks them through one of two SNCheckScanSkuByShip overloads, chosen by IsNoCheckSerial. Inside
 * one database transaction it runs the shipping processor per order line, saves serial details and
 * calls UpdateOverTimeReason. UpdateWaveInfo and UpdateOverTimeReason read the fields _orderId,
 * _order, _whConfig and _sonyService, which SerialShipBySku assigns first.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Request.BasicData;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.CustomsDeclaration;


namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IService.IBaseInfoService, IService.IInternalBaseInfoService
    {
        /// <summary>
        /// 更新波次信息: 出库单属于波次时异步更新波次状态
        /// </summary>
        private void UpdateWaveInfo()
        {
            // Only orders that carry a wave id trigger the wave status update. _order and
            // _whConfig are fields filled by SerialShipBySku, so this runs only after that method
            // has loaded the order.
            if (!string.IsNullOrWhiteSpace(_order?.WAVE_ID))
            {
                unity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>().AsyncUpdateWaveStatus(_order.WAVE_ID, _whConfig);
            }
        }

        /// <summary>
        /// shipping运作_根据SKU(序列号扫描)
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="externalid"></param>
        /// <param name="OverTimeReason"></param>
        /// <returns></returns>
        public string SerialShipBySku(string orderId, string externalid = "", string OverTimeReason = "")
        {
            // These values go into fields rather than parameters because UpdateOverTimeReason and
            // UpdateWaveInfo read them later in the same call.
            _orderId = orderId;
            _whConfig = unity.Resolve<WHConfigQueryDTO>();
            var crud = unity.Resolve<CrudRepositoryBase>();
            var outboundService = unity.Resolve<OutboundInfoService>();
            // The external id is consulted only when no order id was given; the first id returned
            // by the lookup becomes the order id.
            if (string.IsNullOrEmpty(orderId) && !string.IsNullOrEmpty(externalid))
            {
                orderId = outboundService.GetIdByExtID(unity, externalid).FirstOrDefault();
                _orderId = orderId;
            }
            var order = crud.GetByID<shipping_order>(orderId);
            _order = order;
            if (order == null)
            {
                return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("WebApiService_000147"), orderId) }.JsonSerializer();
            }
            _sonyService = unity.Resolve<SonyService>();
            var ownerId = order.OWNER_ID;
            // Only orders in Picked status can be shipped here; any other status returns an error
            // result without touching data.
            if (order.ORDER_STATUS_SC != OrderStatus.Picked)
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("WebApiService_000148"), orderId) }.JsonSerializer();
            }
            owner_work_setting Setting = CacheMethod.GetSetting("SYS-10044", order.OWNER_ID, unity);
            // When owner setting SYS-10044 is "Y" after trimming, an order whose requested ship
            // date lies before today is rejected. Both sides are cut to the date, so a date from
            // earlier today passes and any earlier day fails.
            if (Setting != null && !string.IsNullOrEmpty(Setting.VALUE) && Setting.VALUE.Trim() == "Y")
            {
                if ((order.REQUEST_SHIP_DATE != null) && (order.REQUEST_SHIP_DATE != DateTime.MinValue))
                {
                    string s = order.REQUEST_SHIP_DATE.Value.ToShortDateString();
                    if (DateTime.Parse(DateTime.Now.ToShortDateString()) > DateTime.Parse(s))
                    {
                        return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000116") }.JsonSerializer();
                    }
                }

            }

            // Field and status pairs from which cc is built; the same compiled filter is applied
            // again to the reloaded pick rows that feed the result.
            var pre = new List<object[]> {
                                           new object[] { "ORDER_STATUS_SC", CommonStatus.Cancelled },
                                           new object[] { "ORDER_STATUS_SC", CommonStatus.Closed }
                };

            Expression<Func<shipping_pick_detail, bool>> cc = CommonMethod.ScreenListWhere<shipping_pick_detail>(null, pre, false, false, true);
            var pickDetail = crud.GetByQuery<shipping_pick_detail>(d => d.SHIPPING_ORDER_ID == orderId, true);
            // Rows with no picked quantity are dropped and the rest are sorted by picked quantity,
            // ascending, before the license filter runs.
            pickDetail = pickDetail.Where(cc.Compile()).Where(w => w.PICKED_QTY > 0).OrderBy(o => o.PICKED_QTY).ToList();
            UserLisenceMethod.UserLisenceFilter<shipping_pick_detail>("PK", pickDetail, _whConfig);
            // No remaining pick rows means there is nothing to ship, so an error is returned.
            if (pickDetail.Count == 0)
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000109") }.JsonSerializer();
            }
            //验证扫描SKU
            var skuIDS = pickDetail.Select(n => n.SKU_ID).Distinct();
            var skuRuleList = crud.GetByQuery<sku_rule>(n => n.OWNER_ID == ownerId && skuIDS.Contains(n.SKU_ID), true);
            List<shipping_serial_detail_history> serialDetailList = new List<shipping_serial_detail_history>();

            var errorMsg = string.Empty;
            // If SO_UDF23 is "Y", only the PICK_UDF2 quantities are checked. Otherwise the order's
            // serial history rows in status New are loaded and compared per SKU with the picked
            // quantities, using the owner's SKU rules.
            if (!IsNoCheckSerial(order))
            {
                serialDetailList = crud.GetQueryableByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID.Equals(orderId) && n.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New).ToList();

                errorMsg += SNCheckScanSkuByShip(serialDetailList, pickDetail, skuRuleList);
            }
            else
            {
                errorMsg = SNCheckScanSkuByShip(pickDetail);
            }
            if (!string.IsNullOrEmpty(errorMsg))
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = errorMsg }.JsonSerializer();
            }


            try
            {
                var processor = unity.Resolve<ShippingProcessor>();
                var errorList = new List<SyncResult>();
                // One explicit transaction covers every processor run, every serial save and the
                // overtime update. Any exception in the inner block rolls all of it back and
                // returns the first error message.
                var tran = _unitofWork.DataContext.Database.BeginTransaction();

                // Automatic change detection is switched on so that changes to tracked entities
                // are picked up when the unit of work commits.
                if (!_unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled)
                {
                    _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
                }
                var ssd = unity.Resolve<ShippingSerialService>();
                try
                {
                    // Pick rows are grouped by order line and each line is processed once; the SKU
                    // is taken from the group's first row.
                    foreach (var item in pickDetail.GroupBy(n => n.ORDER_LINE_ID).ToDictionary(p => p.Key, p => p.ToList()))
                    {
                        var pickskuid = item.Value.First().SKU_ID;
                        processor.SetProcessData(orderId, item.Key.Value, true, true);
                        processor.Exceute(item.Value);
                        // Serial details are saved only while serial checking is active and the
                        // SKU rule has IS_SERIAL "Y". Only the history rows for that SKU are
                        // passed along with the processor's Histoies.
                        if (!IsNoCheckSerial(order) && "Y" == skuRuleList.Find(n => n.SKU_ID == pickskuid).IS_SERIAL)
                        {
                            var ddd = serialDetailList.Where(n => n.SKU_ID.Equals(pickskuid)).ToList();
                            ssd.SaveShippingSerialDetail(processor.Histoies, ddd);
                        }
                    }
                    UpdateOverTimeReason(OverTimeReason);
                    // The unit of work saves its changes first, and the database transaction is
                    // committed after that.
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ie)
                {
                    tran.Rollback();
                    errorList.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ie.Message
                    });
                }
                if (errorList.Count > 0)
                {
                    return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000108") + ":" + errorList.First().ERROR_MSG }.JsonSerializer();
                }
            }
            catch (Exception e)
            {
                // This outer handler covers failures before the inner try, such as resolving the
                // processor or opening the transaction.
                return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000108:") + e.Message }.JsonSerializer();
            }
            // The wave update and the result below are reached only after a successful commit.
            UpdateWaveInfo();
            Dictionary<string, string> dict = CommonMethod.GetSysCodeDictonary("OrderStatus", unity);

            // Pick rows are reloaded so that SHIPPED_QTY reflects the processing. Only cc is
            // applied here, so rows with zero picked quantity are included in the QTY sum.
            pickDetail = crud.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID.Equals(orderId), true);
            pickDetail = pickDetail.Where(cc.Compile()).ToList();
            var orderDetails = crud.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID.Equals(orderId), true);
            // CHN_STATUS falls back to the raw status text when no status dictionary is returned.
            var slt = new WebApiResult
            {
                EXEC_RESULT = "Y",
                ID = orderId,
                STATUS = order.ORDER_STATUS_SC.ToString(),
                DETAIL_STATUS = orderDetails.Select(s => s.ORDER_STATUS_SC).Distinct().OrderBy(o => o).Select(s => s.ToString()).ToList(),
                CHN_STATUS = dict == null ? order.ORDER_STATUS_SC.ToString() : dict[order.ORDER_STATUS_SC.ToString()],
                QTY = pickDetail.Sum(n => n.SHIPPED_QTY).ToString(),
                NEXT_LOC = ""
            };

            return slt.JsonSerializer();
        }
        private void UpdateOverTimeReason(string OverTimeReason)
        {
            // Runs inside the open transaction before commit. The wave's REMARK is set to the
            // given reason only when the order is judged shipped over time.
            _sonyService.Init(_orderId);
            if (_sonyService.IsShippedOverTime())
            {
                _sonyService.UpdateWaveUdfFields(_sonyService.Wave.WAVE_ID, new DTO.Api.UDFSettingDTO
                {
                    REMARK = OverTimeReason
                });
            }
        }

        private bool IsNoCheckSerial(shipping_order shippingOrder)
        {
            // True only when SO_UDF23 is exactly "Y". It reads shipping_udf, so the order's
            // related UDF record must be available.
            return !String.IsNullOrWhiteSpace(shippingOrder.shipping_udf.SO_UDF23) && "Y" == shippingOrder.shipping_udf.SO_UDF23;
        }

        /// <summary>
        /// Returns an empty string when every SKU matches, or else a message for the first
        /// mismatch. It reads pickDetail[0], so the list must be non-empty, which the caller
        /// ensures.
        /// </summary>
        private string SNCheckScanSkuByShip(List<shipping_serial_detail_history> ssdhList, List<shipping_pick_detail> pickDetail, List<sku_rule> skuRuleList)
        {
            var errorMsg = string.Empty;
            var oms = pickDetail[0].SHIPPING_ORDER_ID;
            var omstoreid = pickDetail[0].OWNER_ID;
            // A single row past Picked rejects the whole order.
            if (pickDetail.Any(n => n.ORDER_STATUS_SC > OrderStatus.Picked))
            {
                return string.Format(C.R("WebApiService_000149"), oms);
            }
            var pickIds = pickDetail.Select(n => n.PICK_ID).ToList();
            var crud = unity.Resolve<CrudRepositoryBase>();
            var v_pickList = crud.GetByQuery<v_shipping_pick_list>(n => pickIds.Contains(n.PICK_ID), true);
            // LOT_ATTR01 values of the pick rows are used as parent SKU ids for the bill of
            // materials lookup, limited to this owner's main-component rows.
            var bomNames = v_pickList.Select(n => n.LOT_ATTR01).Distinct().ToList();
            var bomList = crud.GetByQuery<bom_detail>(n => n.OWNER_ID == omstoreid && bomNames.Contains(n.SKU_ID) && n.IS_MAIN_CONPONENT == "Y", true);
            // View rows are grouped by SKU; the first SKU without a rule stops the check with an
            // error.
            foreach (var item in v_pickList.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList()))
            {
                var skuId = item.Key;
                var skuRule = skuRuleList.Find(n => skuId == n.SKU_ID);
                if (skuRule == null)
                {
                    errorMsg = string.Format(C.R("WebApiService_000150"), skuId);
                    break;
                }
                var pickQty = item.Value.Sum(n => n.PICKED_QTY);
                if ("Y" == skuRule.IS_SERIAL)
                {
                    var scanQty = 0m;
                    foreach (var n in item.Value)
                    {
                        // For serial SKUs, a row with LOT_ATTR01 set is counted only if the SKU
                        // appears as a component anywhere in the loaded bill of materials rows. A
                        // row without LOT_ATTR01 always counts.
                        if (!string.IsNullOrEmpty(n.LOT_ATTR01))
                        {
                            if (!bomList.Any(m => m.COMPONENT_SKU_ID == skuId))
                            {
                                continue;
                            }
                        }
                        scanQty += n.PICKED_QTY;
                    }
                    // Each history row counts as its PACK_QTY, or as 1 when that is null or zero;
                    // for example, PACK_QTY values null, 0 and 5 give 7, which must equal scanQty.
                    var serialQty = ssdhList.Where(n => n.SKU_ID == skuId).Sum(n => n.PACK_QTY.GetValueOrDefault() == 0 ? 1 : n.PACK_QTY);

                    if (scanQty != serialQty)
                    {
                        errorMsg = string.Format(C.R("WebApiService_000151"), oms, skuId, serialQty, scanQty);
                        break;
                    }
                }
                else
                {
                    var scanQty = 0m;
                    foreach (var n in item.Value)
                    {
                        // For non-serial SKUs, PICK_UDF2 is read as the scanned quantity, and
                        // unparsable text gives 0. When that is 0 and LOT_ATTR01 is set, the
                        // picked quantity is counted instead. For example, picked 4 with empty
                        // PICK_UDF2 and LOT_ATTR01 set counts 4, while PICK_UDF2 "3" counts 3.
                        decimal.TryParse(n.PICK_UDF2, out var res);
                        if (res == 0 && !string.IsNullOrEmpty(n.LOT_ATTR01))
                        {
                            scanQty += n.PICKED_QTY;
                        }
                        scanQty += res;
                    }
                    // pickQty sums every row of the SKU, including rows skipped or substituted in
                    // the loop above.
                    if (pickQty != scanQty)
                    {
                        errorMsg = string.Format(C.R("WebApiService_000152"), oms, skuId, scanQty, pickQty);
                        break;
                    }
                }
            }
            return errorMsg;
        }
        /// <summary>
        /// Simpler check used when serial checking is off: for each SKU, the PICK_UDF2 values must
        /// add up to the picked quantity. For example, rows picked 2 and 3 with PICK_UDF2 "2" and
        /// "x" give 2 against 5, which is an error.
        /// </summary>
        private string SNCheckScanSkuByShip(List<shipping_pick_detail> pickDetail)
        {
            var errorMsg = string.Empty;
            var oms = pickDetail.FirstOrDefault().SHIPPING_ORDER_ID;
            if (pickDetail.Any(n => n.ORDER_STATUS_SC > OrderStatus.Picked))
            {
                return string.Format(C.R("WebApiService_000149"), oms);
            }
            foreach (var item in pickDetail.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList()))
            {
                var skuId = item.Key;
                var pickQty = item.Value.Sum(n => n.PICKED_QTY);
                var scanQty = 0m;
                foreach (var n in item.Value)
                {
                    decimal.TryParse(n.PICK_UDF2, out var res);
                    scanQty += res;
                }
                if (pickQty != scanQty)
                {
                    errorMsg = string.Format(C.R("WebApiService_000152"), oms, skuId, scanQty, pickQty);
                    break;
                }
            }
            return errorMsg;
        }
    }
}
