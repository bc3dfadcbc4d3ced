/*
 * Sends pallet (LPN) movement tasks to a device-interaction handler for a roughcast warehouse, and
 * turns shipped production or outsourced picking and kitting orders into return receipts. The
 * outbound and inbound calls run the same steps in order: validate the pallet id, read its
 * inventory with positive quantity, build a request and a detail row, register then send the task,
 * and commit. The inbound call reuses the shipping port and device type of that pallet's latest
 * outbound task from the past three days. The return path checks the shipping order, maps the
 * source type to the allowed order types and a receipt type, builds a receipt with one line per
 * qualifying detail, and passes it to ReceiptAppService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.PELRIREL;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Rep;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ConditionParser;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.Inventory;
using Quantum.Framework.Esb.Impl;
using Quantum.FrameWorkCore.Utility;
using SCM.Common.Utility.CommonExtension;
using SCM.WMS7.DTO.Adapter;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.WmsSchedule.Unity;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    { 
        private void CheckLpnLegal(string lpnId)
        {
            // A blank pallet id is rejected here, before either accepted format is tested.
            if (string.IsNullOrWhiteSpace(lpnId.GetRealString())) { throw new BusinessException("托盘号为空,请检查！"); }
            // First accepted form is "ZP" plus five more characters, seven in total; for example
            // "ZP12345" passes and "ZP1234" does not.
            if (lpnId.StartsWith("ZP") && lpnId.Length == 7) { return; }
            // The pattern is anchored only at the start, so it matches any string whose first
            // eight characters are digits.
            Regex regex = new Regex("^[0-9]{8}");
            // Together with the length test this means exactly eight digits: "12345678" passes,
            // while "1234567A" and "123456789" fall through to the error.
            if (lpnId.Length == 8 && regex.IsMatch(lpnId)) { return; }
            throw new BusinessException("托盘号[" + lpnId + "]错误,请检查！");
        }

        /// <summary>
        /// Asks the device side to bring the pallet out of the roughcast warehouse to the given
        /// position, and commits the unit of work once the task is sent.
        /// </summary>
        public void ReplenishmentLpnCallOutRoughcastWarehourse(string lpnId, string outboundPosition)
        {
            int priority = 1;//优先级
            CheckLpnLegal(lpnId);
            // A pallet may return several inventory rows, and the code reads SKU, owner, name and
            // location from the first one only.
            var invo = _repo.GetByQuery<vinventory_std>(p => p.LPN_ID == lpnId && p.INV_QTY > 0);
            if (invo == null || !invo.Any()) { throw new BusinessException("【" + lpnId + "】库存不存在,请检查！"); }
            //设备互动调用
            var task = this._unity.Resolve<DeviceInteractiveTaskBase>(Module.Out.ToString());
            var reqData = new DeviceInteractiveTaskRequestDTO()
            {
                Operation = "RoughcastWarehourseRep",//传入任务类型
                Options = new DeviceInteractiveTaskOptions()
            };
            reqData.Options.Priority = priority;
            reqData.Options.Udf = new UDFSettingDTO();
            var detailInfo = new device_interactive_task_detail();
            detailInfo.SKU_ID = invo.First().SKU_ID;
            detailInfo.OWNER_ID = invo.First().OWNER_ID;
            detailInfo.SKU_NAME = invo.First().SKU_NAME;
            detailInfo.LPN_ID = lpnId;
            detailInfo.TASK_QTY = 0;
            // A null or blank inventory location is stored as an empty string rather than null.
            detailInfo.LOC = string.IsNullOrWhiteSpace(invo.First().LOC) ? "" : invo.First().LOC;
            detailInfo.TO_LOC = outboundPosition;
            // Device code comes from the first equipment row with these type and state codes; if
            // there is none, deviceType stays null and the task is still sent.
            string deviceType = _repo.Get<equipment_management>(p => p.EQUIPMENT_TYPE == "10" && p.EQUIPMENT_STATE == "10")?.EQUIPMENT_CODE;
            //发送
            task.RegisterTaskInfo(reqData.Operation, reqData.Options);
            task.SendTask(reqData.Operation, new device_interactive_task() { DEVICE_TYPE = deviceType }, detailInfo);
            // Changes reach the database only here; if any check above throws, nothing is
            // committed.
            UnitOfWorkWrap.Commit();
        }

        /// <summary>
        /// Inbound counterpart of the outbound call, tied to a receipt: the destination comes from
        /// a system setting and the receipt id goes on both the options and the detail row.
        /// </summary>
        public void ReplenishmentLpnCallInRoughcastWarehourse(string lpnId, string receiptId)
        {
            int priority = 1;//优先级
            CheckLpnLegal(lpnId);
            var invo = _repo.GetByQuery<vinventory_std>(p => p.LPN_ID == lpnId && p.INV_QTY > 0);
            if (invo == null || !invo.Any()) { throw new BusinessException("【" + lpnId + "】库存不存在,请检查！"); }
            //设备互动调用
            var task = this._unity.Resolve<DeviceInteractiveTaskBase>(Module.Inbound.ToString());
            var reqData = new DeviceInteractiveTaskRequestDTO()
            {
                Operation = "RoughcastWarehourseInbound",//传入任务类型
                Options = new DeviceInteractiveTaskOptions()
            };
            reqData.Options.Priority = priority;
            reqData.Options.Udf = new UDFSettingDTO();
            reqData.Options.OrderId = receiptId;
            var detailInfo = new device_interactive_task_detail();
            detailInfo.SKU_ID = invo.First().SKU_ID;
            detailInfo.OWNER_ID = invo.First().OWNER_ID;
            detailInfo.SKU_NAME = invo.First().SKU_NAME;
            detailInfo.LPN_ID = lpnId;
            detailInfo.TASK_QTY = 0;
            detailInfo.LOC = string.IsNullOrWhiteSpace(invo.First().LOC) ? "" : invo.First().LOC;
            // Destination is read from the cached setting "SYS-PELRIREL-10001", not passed in by
            // the caller.
            var toLoc = CacheSysSetting.GetSettingValue(_unity, "SYS-PELRIREL-10001");
            detailInfo.TO_LOC = toLoc;
            detailInfo.ORDER_ID = receiptId;

            // If no matching outbound task exists, toLocInfo is null and the port and device
            // fields below are sent as null.
            var toLocInfo = GetShippingPort(lpnId);
            //发送
            task.RegisterTaskInfo(reqData.Operation, reqData.Options);
            task.SendTask(reqData.Operation, new device_interactive_task()
            {
                SHIPPING_PORT_LOC = toLocInfo?.SHIPPING_PORT_LOC,
                DEVICE_TYPE = toLocInfo?.DEVICE_TYPE,
                SHIPPING_PORT_TYPE = toLocInfo?.SHIPPING_PORT_TYPE
            },
            detailInfo);
            UnitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 获取装卸货口 信息
        /// </summary>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        private device_interactive_task GetShippingPort(string lpnId)
        {
            // The three-day window is measured from local time now, so only details created since
            // then are searched.
            var time = DateTime.Now.AddDays(-3);
            // Several detail rows can point to the same task header, so the header ids are
            // de-duplicated before the second query.
            var taskIds = _repo.GetQueryableByQuery<device_interactive_task_detail>(p => p.LPN_ID == lpnId && p.CREATED_DATE >= time).Select(o => o.DEVICE_INTERACTIVE_TASK_ID).Distinct().ToList();
            if(taskIds==null || !taskIds.Any())
            {
                return null;
            }
            var module = Module.Out.ToString();
            // Only headers written by the outbound method qualify, meaning module Out and task
            // type "RoughcastWarehourseRep". The newest by creation date wins.
            return _repo.GetQueryableByQuery<device_interactive_task>(p => taskIds.Contains(p.DEVICE_INTERACTIVE_TASK_ID)
            && p.MODULE == module && p.TASK_TYPE == "RoughcastWarehourseRep").OrderByDescending(o => o.CREATED_DATE).FirstOrDefault();
        }

        /// <summary>
        /// Runs the same checks as SaveProductionReturnOrder, in the same order, without building
        /// anything, so a caller can validate an order before saving.
        /// </summary>
        public void CheckReturnFromOrder(string id, ReturnFromOrderType fromOrderType)
        {
            var order = _repo.Get<v_shipping_list>(p => p.SHIPPING_ORDER_ID == id);
            order.CheckExists(Tips.DATA);
            CheckReturnOrderInfo(order);
            CheckOrderStatus(order.ORDER_STATUS_SC,OrderStatus.Closed,OrderStatus.Shipped,OrderStatus.PartShipped);
            CheckReturnOrderType(order.ORDER_TYPE_SC, fromOrderType);
        }

        /// <summary>
        /// 验证单据信息
        /// </summary>
        /// <param name="order"></param>
        private void CheckReturnOrderInfo(v_shipping_list order)
        {
            // Both fields are required because the save copies them onto the receipt as R_UDF2 and
            // R_UDF6.
            if (string.IsNullOrWhiteSpace(order.SO_UDF6) || string.IsNullOrWhiteSpace(order.SO_UDF2))
            {
                throw new BusinessException("产成品编码/生产计划为空，不能生成退料单据,请检查!".R());
            }
        }

        /// <summary>
        /// 验证单据类型
        /// </summary>
        /// <param name="orderType"></param>
        /// <param name="fromOrderType"></param>
        private void CheckReturnOrderType(string orderType, ReturnFromOrderType fromOrderType)
        {
            // The order's type string is compared with enum names from the matching group. For
            // example, fromOrderType OutsourcedKittingOrder accepts an order typed
            // "OutsourcedPickingOrder" or "OutsourcedKittingOrder". Any other fromOrderType gets
            // an empty list and always fails.
            if (!GetReturnFromOrderTypeGroups(fromOrderType).Contains(orderType))
            {
                // The message describes the order's own type. If the string does not parse,
                // GetValueOrDefault falls back to the enum's default value, and the second phrase
                // is chosen by whether that description contains "委外".
                var type = orderType.ToEnum<ReturnFromOrderType>();
                var typeDesc = type.GetValueOrDefault().GetDescription();
                var typeDesc2 = typeDesc.Contains("委外") ? "委外" : "生产";
                throw new BusinessException(("单据类型为非" + typeDesc + ",不能关联生成" + typeDesc2 + "退料单据,请检查!").R());
            }
        }

        /// <summary>
        /// 获取单据类型
        /// </summary>
        /// <param name="fromOrderType"></param>
        /// <returns></returns>
        private List<string> GetReturnFromOrderTypeGroups(ReturnFromOrderType fromOrderType)
        {
            switch (fromOrderType)
            {
                case ReturnFromOrderType.OutsourcedPickingOrder:
                case ReturnFromOrderType.OutsourcedKittingOrder:
                    return new List<string>() { ReturnFromOrderType.OutsourcedPickingOrder.ToString(), ReturnFromOrderType.OutsourcedKittingOrder.ToString() };
                case ReturnFromOrderType.ProductionPickingOrder:
                case ReturnFromOrderType.ProductionKittingOrder:
                    return new List<string>() { ReturnFromOrderType.ProductionPickingOrder.ToString(), ReturnFromOrderType.ProductionKittingOrder.ToString() };
                default:
                    return new List<string>();
            }
        }

        /// <summary>
        /// Uses the same grouping as GetReturnFromOrderTypeGroups: both outsourced sources map to
        /// "RWWTK" and both production sources to "RSCTK". Any other value gives an empty string.
        /// </summary>
        private string GetReceiptTypeSc(ReturnFromOrderType fromOrderType)
        {
            var returnType = String.Empty;
            switch (fromOrderType)
            {
                case ReturnFromOrderType.OutsourcedPickingOrder:
                case ReturnFromOrderType.OutsourcedKittingOrder:
                    returnType = "RWWTK";
                    break;
                case ReturnFromOrderType.ProductionPickingOrder:
                case ReturnFromOrderType.ProductionKittingOrder:
                    returnType = "RSCTK";
                    break;
                default:
                    returnType = String.Empty;
                    break;
            }
            return returnType;
        }

        /// <summary>
        /// 创建生产退料单
        /// </summary>
        /// <param name="shippingOrderId"></param> 
        /// <returns></returns>
        public List<string> SaveProductionReturnOrder(string shippingOrderId, string returnReasonSc, string orderFeature,string remark, ReturnFromOrderType fromOrderType)
        {
            // Repeats the CheckReturnFromOrder checks, so saving does not depend on a prior
            // validation call.
            var order = _repo.Get<v_shipping_list>(p => p.SHIPPING_ORDER_ID == shippingOrderId);
            order.CheckExists(Tips.DATA);
            CheckReturnOrderInfo(order);
            CheckOrderStatus(order.ORDER_STATUS_SC, OrderStatus.Closed, OrderStatus.Shipped, OrderStatus.PartShipped);
            CheckReturnOrderType(order.ORDER_TYPE_SC, fromOrderType); 
            var receiptOrder = new ReceiptEditDTO();
            receiptOrder.OWNER_ID = order.OWNER_ID;
            receiptOrder.SKU_OWNER_ID = order.SKU_OWNER_ID;
            var receiptTypeSc = GetReceiptTypeSc(fromOrderType);
            receiptOrder.RECEIPT_TYPE_SC = receiptTypeSc;//收货类型
            receiptOrder.RECEIPT_FROM_SC = "FromManual"; 
            receiptOrder.RECEIPT_STATUS_SC = "10";
            receiptOrder.EXTERNAL_RECEIPT_ID2 = order.EXTERNAL_ORDER_ID;
            receiptOrder.R_UDF2 = order.SO_UDF2;
            receiptOrder.R_UDF6 = order.SO_UDF6;
            receiptOrder.R_UDF7 = order.SO_UDF7;
            receiptOrder.R_UDF32 = shippingOrderId;
            // R_UDF33 is set only for these two order types, compared without regard to case; for
            // all other types it is left unset.
            if (order.ORDER_TYPE_SC.ToUpper() == "CWWLL")
            {
                receiptOrder.R_UDF33 = "LLTH";
            }
            else if (order.ORDER_TYPE_SC.ToUpper() == "CWWBL")
            {
                receiptOrder.R_UDF33 = "BLTH";
            }
            receiptOrder.ORDER_FEATURE = orderFeature;
            receiptOrder.RETURN_REASON_SC = returnReasonSc;
            receiptOrder.R_REMARK = remark;
            receiptOrder.ReceiptDetailList = new List<ReceiptDetailEditDTO>();
            // Only detail rows whose status is in this list become receipt lines. If none match,
            // the receipt is still submitted with an empty detail list.
            List<int> orderStatusSc = new List<int>() { 55, 60, 150 };
            foreach (var item in _repo.GetByQuery<v_shipping_detail_list>(x => x.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && orderStatusSc.Contains(x.ORDER_STATUS_SC)))
            {
                var receiptOrderDetail = new ReceiptDetailEditDTO();
                receiptOrderDetail.OWNER_ID = order.OWNER_ID;
                receiptOrderDetail.SKU_OWNER_ID = order.SKU_OWNER_ID;
                receiptOrderDetail.SKU_ID = item.SKU_ID;
                // Expected quantity is the line's ordered quantity, taken as is.
                receiptOrderDetail.EXPECTED_QTY = item.ORDER_QTY.Value;
                receiptOrderDetail.RECEIPT_STATUS_SC = "10";

                receiptOrderDetail.LOT_ATTR01 = item.LOT_ATTR01;
                receiptOrderDetail.LOT_ATTR10 = item.LOT_ATTR10;
                // Blank lot attributes 05 and 09 receive fixed defaults, while 01 and 10 are
                // copied unchanged.
                receiptOrderDetail.LOT_ATTR05 = string.IsNullOrWhiteSpace(item.LOT_ATTR05) ? "业务组织" : item.LOT_ATTR05;
                receiptOrderDetail.LOT_ATTR09 = string.IsNullOrWhiteSpace(item.LOT_ATTR09) ? "100" : item.LOT_ATTR09;
                receiptOrder.ReceiptDetailList.Add(receiptOrderDetail);
            }
            // The receipt is created with the "new" mode, and one result entry is returned per
            // created or failed receipt.
            var result = _unity.Resolve<ReceiptAppService>().CreateReceiptAsPossible(new List<ReceiptEditDTO>() { receiptOrder }, "new");
            // The first entry flagged "N" aborts the save with its own error message.
            var fail = result?.FirstOrDefault(p => p.IS_OK == "N");
            if (fail != null)
            {
                throw new BusinessException(fail.ERROR_MSG.R());
            }
            // Returns the created receipt ids, de-duplicated and with nulls removed.
            return result.Select(p => p.DATA_ID).Distinct().RemoveNull().ToList();
        }

    }
}
