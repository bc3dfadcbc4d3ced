/*
 * Records a carton's weighed weight and waybill number, rolls weighing status and waybill numbers
 * up to the packing and the shipping order, removes a carton's waybill again, and builds print
 * data for a wave. UpdateWeightAndWayBill checks and updates the carton row through the service's
 * own unit of work and commits it. It then calls UpdateWeightStatusWayBill, which resolves a
 * separate unit of work from a child container. That second pass recounts weighed carton
 * quantities, merges comma-separated waybill lists, copies carrier contact data and moves the
 * weigh process step forward. CleanWayBillNo undoes one carton's waybill, and GetPrintOrderList
 * maps each order in a wave with its detail lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.Contract.WMS7;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Service.Outbound;
using System.Linq.Expressions;
using SCM.WMS7.Service.Tools;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Review;
using Nest;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Other;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools.Interface;

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// Returns a localized error text when a check fails and an empty string on success. Any
        /// non-empty getFromType skips the whole carton block, so only the status and waybill
        /// rollup runs.
        /// </summary>
        public string UpdateWeightAndWayBill(string packingId, string cartonNo, decimal cartonWeight, string carrierId, string wayBillNo,
            bool isCheck = true, string getFromType = "", SCM.WMS7.DTO.Api.UDFSettingDTO udfDto = null, string shippingOrderId = "", WHConfigQueryDTO wh = null)
        {
            string messages = string.Empty;
            var configService = _unity.Resolve<OutboundCommonMethod>();
            var configManager = _unity.Resolve<Common.OrderInterception.IOrderInterceptionManager>();
            var provider = _unity.Resolve<Common.OrderInterception.Provide.IOutboundProcessDataProvide>();
            configManager.Init(Module.Outbound);
            configManager.SetProvide(provider);
            // Captured here so UpdateWeightStatusWayBill can set the same user and session again
            // before it builds its own child container.
            var loginUser = UserContext.GetLoginUser();
            var ssid = UserContext.GetUserSessionID();

            List<shipping_packing_detail> getCarNoList = null;
            // Only the default (empty) getFromType loads, checks and weighs a carton row.
            if (string.IsNullOrEmpty(getFromType))
            {
                // Looks up every detail row with this carton number, then keeps the one that
                // belongs to the given packing.
                getCarNoList = _shippingPackingDetailCrud.GetByQuery(s => s.CARTON_NO == cartonNo);
                var carModel = getCarNoList?.FirstOrDefault(x => x.SHIPPING_PACKING_ID == packingId);
                // Fallback for a scanned value that is not a carton number: it is tried as an
                // external order id, then as a shipping order id. A query with exactly one match
                // resolves it; for example, two external-order matches fall through to the
                // shipping-order query, and more than one match there returns the error. The
                // fallback row is not filtered by packingId.
                if (carModel == null)
                {
                    //验证准确性
                    getCarNoList = _shippingPackingDetailCrud.GetByQuery(q => q.EXTERNAL_ORDER_ID == cartonNo);
                    if (getCarNoList != null && getCarNoList.Count != 1)
                    {
                        getCarNoList = _shippingPackingDetailCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == cartonNo);
                        if (getCarNoList != null && getCarNoList.Count != 1)
                        {
                            return C.R("ReviewService_000040");
                        }
                    }
                     carModel = getCarNoList.FirstOrDefault();
                }

                // The owner comes from the barcode singleton by carton number; when that gives
                // nothing, it comes from the packing's OWNER_ID.
                var ownerRuning = BarCodeSingle.GetInstance().GetOwner(cartonNo);
                if (ownerRuning == null)
                {
                    var packList = _shippingPackingCrud.GetByID(packingId);
                    ownerRuning = _ownerCrud.GetByID(packList.OWNER_ID);
                }
                // When owner setting SYS-10137 is "N", every order in getCarNoList must have
                // reached Reviewed before weighing. An order that is not found compares as false
                // on the lifted nullable comparison, so it does not block.
                var is_check_distribution = SCM.WMS7.Service.Common.CacheMethod.GetSetting("SYS-10137", ownerRuning.OWNER_ID, _unity);
                if ("N" == is_check_distribution?.VALUE)
                {
                    foreach (var orderId in getCarNoList.Select(x => x.SHIPPING_ORDER_ID).Distinct())
                    {
                        var orderModel = _shippingOrderCrud.GetByQuery(s => s.SHIPPING_ORDER_ID == orderId, true, true)?.FirstOrDefault();
                        if (orderModel?.ORDER_STATUS_SC < OrderStatus.Reviewed)
                        {
                            return string.Format(C.R("Outbound_001197"), orderId);
                        }
                    }
                }

                // The weight tolerance checks apply only when the caller asks for them and the
                // owner has IS_CHECK_WEIGHT_DIFFERENCE "Y".
                if (isCheck)
                {
                    decimal pwdVal = 0;
                    if (ownerRuning.IS_CHECK_WEIGHT_DIFFERENCE !=null && ownerRuning.IS_CHECK_WEIGHT_DIFFERENCE == "Y")
                    {
                        if (ownerRuning.WEIGHT_DIFFERENCE_PERCENTAGE > 0)
                        {
                            // Percentage band: with a theory weight of 10 and 5 percent, pwdVal is
                            // 0.5, so 9.5 to 10.5 is accepted (bounds inclusive) and 10.6 is
                            // rejected.
                            pwdVal = carModel.THEORY_WEIGHT.GetDecValue() * ownerRuning.WEIGHT_DIFFERENCE_PERCENTAGE.GetDecValue() * 0.01M;
                            if (cartonWeight > carModel.THEORY_WEIGHT.GetDecValue() + pwdVal || cartonWeight < carModel.THEORY_WEIGHT.GetDecValue() - pwdVal)
                            {
                                return C.R("ReviewService_000041") + "，" + C.R("ReviewService_000042");
                            }
                        }

                        // The absolute band is checked on its own after the percentage band, so
                        // when both are set the weight must pass both; a value of 0.3 on theory 10
                        // allows 9.7 to 10.3.
                        if (ownerRuning.WEIGHT_DIFFERENCE_VALUE > 0)
                        {
                            pwdVal = ownerRuning.WEIGHT_DIFFERENCE_VALUE.GetDecValue();
                            if (cartonWeight > carModel.THEORY_WEIGHT.GetDecValue() + pwdVal || cartonWeight < carModel.THEORY_WEIGHT.GetDecValue() - pwdVal)
                            {
                                return C.R("ReviewService_000041") + "，" + C.R("ReviewService_000043");
                            }
                        }
                    }
                }

                // The Weight carton status set here is what UpdateWeightStatusWayBill sums when it
                // decides between Weighted and PartWeighted.
                carModel.CARTON_WEIGHT = cartonWeight;
                carModel.CARTON_STATUS = CartonStatus.Weight;
                carModel.IS_WEIGHT = "Y";
                carModel.WEIGHT_BY = loginUser.UserID;
                carModel.WEIGHT_DATE = DateTime.Now;

                carModel.WAYBILL_NO = wayBillNo;

                AutoFillModelData<shipping_packing_detail>(carModel);
                // UDF settings are mapped onto the carton only when the caller supplies them.
                if (udfDto != null)
                {
                    SCM.WMS7.DTO.AutoMapper.Extend(carModel, udfDto, "SPD_", false);
                }

                // The operation log entry uses the same unit of work, so it is committed together
                // with the carton change.
                configService.ShippingOrderOperationNew(carModel.SHIPPING_ORDER_ID, string.Empty, "ReviewService_000002", string.Empty, "ReviewService_000044", _unity, _unitOfWork);

                // Commits before the rollup because UpdateWeightStatusWayBill reads through a
                // different unit of work and has to see this carton as weighed.
                _unitOfWork.Commit();
            }

            // In wave mode the rollup appends this transaction id to the order's SO_UDF23.
            var trasactionId = LogEx.GetTransactionId();

            UpdateWeightStatusWayBill(packingId, cartonNo, loginUser, ssid, carrierId, wayBillNo, getFromType, shippingOrderId, trasactionId, wh);
            // messages is never reassigned, so reaching this point always returns an empty string.
            return messages;
        }

        /// <summary>
        /// Works inside its own child container and unit of work. Any exception is logged and
        /// swallowed, so callers get no signal that the rollup failed.
        /// </summary>
        public void UpdateWeightStatusWayBill(string packingId, string cartonNo, DTO_LOGIN_USER_INFO loginUser, string userssid, string carrierId = "",
            string wayBillNo = "", string getType = "", string shippingOrderId = "", string transactionId = "", WHConfigQueryDTO wh = null)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // wh is passed by reference, so the child-container helper may change the warehouse
            // settings that the log line below prints.
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var workContext = scope.WorkContext as IWmsWorkContext;
                try
                {
                    LogEx.LogInfo($"获取运单号:packingId:{packingId}, cartonNo:{cartonNo},carrierId:{carrierId},wayBillNo:{wayBillNo},getType:{getType},shippingOrderId:{shippingOrderId},transactionId:{transactionId},wh:{wh?.WH_GID}|{wh?.WH_SERVER}");
                    var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
                    var baseRepository = workContext.Resolve<CrudRepositoryBase>();
                    shipping_packing packModel = null;
                    // Wave mode loads no packing row. It builds a new packing object that carries
                    // only the order id (shippingOrderId, or cartonNo when that is empty), so
                    // status and waybill values set on it are not saved.
                    if (getType == "wave")
                    {
                        packModel = new shipping_packing { SHIPPING_ORDER_ID = String.IsNullOrEmpty(shippingOrderId) ? cartonNo : shippingOrderId };
                    }
                    else
                    {
                        packModel = baseRepository.Get<shipping_packing>(p => p.SHIPPING_PACKING_ID == packingId);
                    }
                    var orderModel = baseRepository.Get<shipping_order>(p => p.SHIPPING_ORDER_ID == packModel.SHIPPING_ORDER_ID);
                    // Total CARTON_QTY over the order's cartons in Weight status; against a
                    // TOTAL_ORDER_QTY of 10, a sum of 6 gives PartWeighted and a sum of 10 or more
                    // gives Weighted.
                    var theQty = baseRepository.GetByQuery<shipping_packing_detail>(q => q.SHIPPING_ORDER_ID == orderModel.SHIPPING_ORDER_ID && q.CARTON_STATUS == CartonStatus.Weight).Sum(q => q.CARTON_QTY);

                    // Steps are sorted by SEQ_NO, and the first step whose operation is Weight is
                    // used. Status changes happen only when the order's process contains a weigh
                    // step.
                    List<shipping_process_list> processList = baseRepository.GetByQuery<shipping_process_list>(d => d.ORDER_ID == packModel.SHIPPING_ORDER_ID).OrderBy(o => o.SEQ_NO)
                        .ToList();
                    //获取流程中操作步骤，判断是否已经全部复核
                    var operationSetting = processList.Find(q => q.EXECUTE_OPSTEP_SC == OrderOptionStep.Weight);
                    if (operationSetting != null)
                    {
                        if (orderModel.TOTAL_ORDER_QTY <= theQty)
                        {
                            packModel.PACKING_STATUS_SC = OrderStatus.Weighted;
                            orderModel.ORDER_STATUS_SC = OrderStatus.Weighted;
                        }
                        else
                        {
                            packModel.PACKING_STATUS_SC = OrderStatus.PartWeighted;
                            orderModel.ORDER_STATUS_SC = OrderStatus.PartWeighted;
                        }
                    }

                    // Carrier and waybill data change only when both a carrier id and a waybill
                    // number are given.
                    if (!string.IsNullOrWhiteSpace(carrierId) && !string.IsNullOrWhiteSpace(wayBillNo))
                    {
                        //更新运单信息
                        packModel.CARRIER_ID = carrierId;

                        if (string.IsNullOrWhiteSpace(packModel.WAYBILL_NO))
                        {
                            packModel.WAYBILL_NO = wayBillNo;
                        }
                        else
                        {
                            // Merges into the comma list without duplicates and drops empty
                            // entries: "A1,A2" plus "A3" gives "A1,A2,A3", and "A2" again leaves
                            // "A1,A2".
                            var newOrderWayBillList = packModel.WAYBILL_NO.Split(',').ToList();
                            if (!newOrderWayBillList.Contains(wayBillNo))
                            {
                                newOrderWayBillList.Add(wayBillNo);
                            }

                            packModel.WAYBILL_NO = string.Join(",", newOrderWayBillList.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray());
                        }

                        if (string.IsNullOrWhiteSpace(orderModel.WAYBILL_NO))
                        {
                            orderModel.WAYBILL_NO = wayBillNo;
                        }
                        else
                        {
                            var wayBillNoList = orderModel.WAYBILL_NO.Split(',').ToList();
                            if (!wayBillNoList.Contains(wayBillNo))
                            {
                                wayBillNoList.Add(wayBillNo);
                            }

                            // In wave mode, when the order already has waybills, the merged list
                            // is replaced by the distinct waybill numbers stored in
                            // carrier_waybill for shippingOrderId.
                            if (getType == "wave")
                            {
                                wayBillNoList = baseRepository.GetByQuery<carrier_waybill>(p => p.SHIPPING_ORDER_ID == shippingOrderId).Select(p => p.WAYBILL_NO).Distinct().ToList();
                            }

                            orderModel.WAYBILL_NO = string.Join(",", wayBillNoList.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray());
                        }
                        //获取物流商信息
                        var carrierModel = CacheMethod.GetCarrier(carrierId, workContext);
                        // The carrier's name goes on the packing, and its address and first
                        // contact fields go on the order's trade partner row when one exists.
                        if (carrierModel != null)
                        {
                            packModel.CARRIER_NAME = carrierModel.CARRIER_NAME;
                            var tradePartner = baseRepository.Get<shipping_trade_partner>(p => p.SHIPPING_ORDER_ID == orderModel.SHIPPING_ORDER_ID);
                            if (tradePartner != null)
                            {
                                tradePartner.CARRIER_ADDRESS = carrierModel.CARRIER_ADDRESS;
                                tradePartner.CARRIER_CITY = carrierModel.CARRIER_CITY;
                                tradePartner.CARRIER_CONTACT = carrierModel.CARRIER_CONTACT1;
                                tradePartner.CARRIER_COUNTRY = carrierModel.CARRIER_COUNTRY;
                                tradePartner.CARRIER_EMAIL = carrierModel.CARRIER_EMAIL1;
                                tradePartner.CARRIER_FAX = carrierModel.CARRIER_FAX1;
                                tradePartner.CARRIER_ID = carrierModel.CARRIER_ID;
                                tradePartner.CARRIER_NAME = carrierModel.CARRIER_NAME;
                                tradePartner.CARRIER_PHONE = carrierModel.CARRIER_PHONE1;
                                tradePartner.CARRIER_STATE = carrierModel.CARRIER_STATE;
                                tradePartner.CARRIER_ZIP = carrierModel.CARRIER_ZIP;
                            }
                        }
                    }

                    //获取流程中操作步骤，判断是否已经全部复核
                    if (operationSetting != null)
                    {
                        // Fully weighed closes the step and stamps its end time. Partly weighed
                        // only marks it Processing. In both cases the begin time is filled in when
                        // it was never set.
                        if (orderModel.ORDER_STATUS_SC == OrderStatus.Weighted)
                        {
                            operationSetting.PROCESS_STATUS = ProcessStatus.Complete;
                            operationSetting.EXECUTE_E_DATE = DateTime.Now;

                            if (!operationSetting.EXECUTE_B_DATE.HasValue)
                            {
                                operationSetting.EXECUTE_B_DATE = DateTime.Now;
                            }
                        }
                        else if (orderModel.ORDER_STATUS_SC == OrderStatus.PartWeighted)
                        {
                            operationSetting.PROCESS_STATUS = ProcessStatus.Processing;
                            if (!operationSetting.EXECUTE_B_DATE.HasValue)
                            {
                                operationSetting.EXECUTE_B_DATE = DateTime.Now;
                            }
                        }
                        // The order's operation flow value is rebuilt from the sorted step list
                        // after the weigh step has changed.
                        var shipProcess = baseRepository.GetByID<shipping_process>(packModel.SHIPPING_ORDER_ID);
                        shipProcess.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(packModel.SHIPPING_ORDER_ID, shipProcess.ORDER_OPERATION_FLOW, processList, "OT", false);
                    }

                    if (getType == "wave")
                    {
                        // Transaction ids build up comma-separated and are cut to the first 500
                        // characters; 495 existing characters plus a comma and a 10-character id
                        // (506) are trimmed to 500, which cuts the newest id.
                        orderModel.shipping_udf.SO_UDF23 = string.IsNullOrEmpty(orderModel.shipping_udf.SO_UDF23) ? transactionId : orderModel.shipping_udf.SO_UDF23 + "," + transactionId;
                        if (orderModel.shipping_udf.SO_UDF23.Length > 500)
                        {
                            orderModel.shipping_udf.SO_UDF23 = orderModel.shipping_udf.SO_UDF23.Substring(0, 500);
                        }
                    }

                    CommonMethod.AutoFillModelData(orderModel, workContext, autoCreated: false);
                    // orderModel is the only entity passed to Update here; the commit saves the
                    // changes through this child container's unit of work.
                    baseRepository.Update(orderModel);
                    unitOfWork.Commit();
                }
                catch (Exception ex)
                {
                    // Failures are logged at info level as serialized JSON, and nothing is
                    // rethrown.
                    LogEx.LogInfo("UpdateWeightStatusWayBill 更新数据异常" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex));
                }
            }
        }

        /// <summary>
        /// Clears one carton's waybill and removes that number from the packing and order lists. It
        /// returns an error text when the carton cannot be resolved or the packing has no waybill.
        /// </summary>
        public string CleanWayBillNo(string packingId, string cartonNo)
        {
            string messages = string.Empty;

            // Looks up the carton by packing and carton number, with the same external-order and
            // shipping-order fallback as UpdateWeightAndWayBill.
            var getCarNoList = _shippingPackingDetailCrud.GetByID(packingId, cartonNo);
            if (getCarNoList == null)
            {
                //验证准确性
                var tempCarModel = _shippingPackingDetailCrud.GetByQuery(q => q.EXTERNAL_ORDER_ID == cartonNo);
                if (tempCarModel != null && tempCarModel.Count != 1)
                {
                    tempCarModel = _shippingPackingDetailCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == cartonNo);
                    if (tempCarModel != null && tempCarModel.Count != 1)
                    {
                        return C.R("ReviewService_000040");
                    }
                }

                getCarNoList = tempCarModel.FirstOrDefault();
            }

            var packModel = _shippingPackingCrud.GetByID(packingId);
            // An empty packing waybill list stops the method before the order or carton is
            // changed.
            if (string.IsNullOrEmpty(packModel.WAYBILL_NO))
            {
                return C.R("ReviewService_000045");
            }

            var orderModel = _shippingOrderCrud.GetByID(packModel.SHIPPING_ORDER_ID);

            var packWayBill = packModel.WAYBILL_NO.Split(',').ToList();
            // List.Remove removes only the first match: "A1,A2,A3" without "A2" becomes "A1,A3",
            // and an empty carton waybill removes nothing from a list without blanks.
            packWayBill.Remove(getCarNoList.WAYBILL_NO);
            packModel.WAYBILL_NO = string.Join(",", packWayBill.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray());

            var orderWayBill = orderModel.WAYBILL_NO.Split(',').ToList();
            orderWayBill.Remove(getCarNoList.WAYBILL_NO);
            orderModel.WAYBILL_NO = string.Join(",", orderWayBill.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray());

            // All three changed rows belong to the service's unit of work, so this one commit
            // saves the packing, the order and the carton together.
            getCarNoList.WAYBILL_NO = string.Empty;
            _unitOfWork.Commit();

            return messages;
        }

        /// <summary>
        /// 获取打印调拨需要的信息
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public List<PrintOrderDTO> GetPrintOrderList(string waveId)
        {
            var InfoList = new List<PrintOrderDTO>();
            // One print entry is produced for each wave detail row, so an order listed in several
            // rows of the wave appears once per row.
            var waveList = _waveDetailCrud.GetByQuery(q => q.WAVE_ID == waveId);
            PrintOrderDTO dtoInfo = null;
            foreach (var item in waveList)
            {
                dtoInfo = new PrintOrderDTO();
                var orderModel = _shippingOrderCrud.GetByID(item.SHIPPING_ORDER_ID);
                dtoInfo.SHIPPING_RDER_ID = orderModel.SHIPPING_ORDER_ID;
                dtoInfo.EXTERNAL_ORDER_ID = orderModel.EXTERNAL_ORDER_ID;
                // The order date is formatted as "yyyy-MM-dd HH:mm" text for printing.
                dtoInfo.ORDER_DATE = orderModel.ORDER_DATE.Value.ToString("yyyy-MM-dd HH:mm");

                // Only SKU id, SKU name and ordered quantity are copied from each order line.
                var orderDetailList = _shippingOrderDetailCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == orderModel.SHIPPING_ORDER_ID);
                var dtoDetailList = new List<PrintOrderDetailDTO>();
                PrintOrderDetailDTO dtoDetailInfo = null;
                foreach (var itemD in orderDetailList)
                {
                    dtoDetailInfo = new PrintOrderDetailDTO();
                    dtoDetailInfo.SKU_ID = itemD.SKU_ID;
                    dtoDetailInfo.SKU_NAME = itemD.SKU_NAME;
                    dtoDetailInfo.ORDER_QTY = itemD.ORDER_QTY;

                    dtoDetailList.Add(dtoDetailInfo);
                }
                dtoInfo.orderDetailList = dtoDetailList;
                InfoList.Add(dtoInfo);
            }
            return InfoList;
        }
    }
}
