/*
 * Handles outbound shipping follow-up work: after a formal (non-preset) shipment, it logs a
 * close-order event when an owner setting is on and moves the order's shipping containers to the
 * shipped state. The older method does the container update on a background task in its own child
 * container, while the newer one does it synchronously in the current context. It also checks a
 * requested quantity against available inventory, reads the per-owner load-flow switch, and pushes
 * appointment messages. Each setting lookup registers the owner and key with CacheSysSetting
 * before asking whether the switch is on.
 */
using SCM.WMS7.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Custom.Demand;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound {
    public partial class OutboundCommonMethod : BaseService {

        /// <summary>
        /// 发货完成后处理
        /// isForward:true为预设操作，false为正式操作
        /// </summary>
        public void DoSomethingAfterShipping(shipping_order shippingOrder, string whGid, bool isForward, bool isAutoCommit = true, bool isIgnoneContainer = false) {
            // A blank or whitespace warehouse id falls back to CommonMethod.GetWhGid, and the
            // resolved value is later used to build the background task's child container.
            whGid = string.IsNullOrWhiteSpace(whGid) ? CommonMethod.GetWhGid(_unity) : whGid;
            if (!isForward) {
                if (shippingOrder?.ORDER_STATUS_SC == OrderStatus.Shipped) {
                    var cache = _unity.Resolve<CacheSysSetting>();
                    var outboundInfoService = _unity.Resolve<OutboundInfoService>();

                    // The setting is registered for this owner before it is queried, the same
                    // order used by every switch lookup in this file.
                    cache.Register(shippingOrder.OWNER_ID, "SYS-10149");
                    if (cache.IsSettingSwitchOn("SYS-10149", shippingOrder.OWNER_ID) && shippingOrder.ORDER_STATUS_SC == OrderStatus.Shipped) {
                        // The event is keyed by the order id and by warehouse id joined to order
                        // id; for example, WH_ID "W1" and order "SO9" give "W1SO9".
                        _unity.Resolve<MessageTool>().SaveUdfPostEventLog(C.R("发货完成后关闭订单"), shippingOrder.Map<shipping_order, ShippingOrderQueryDTO>(new ShippingOrderQueryDTO()), shippingOrder.SHIPPING_ORDER_ID, shippingOrder.WH_ID + shippingOrder.SHIPPING_ORDER_ID);
                        // With isAutoCommit false nothing is committed here, so the caller's own
                        // unit of work must commit it.
                        if (isAutoCommit) {
                            //提交保存到数据库
                            _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>().Commit();
                        }
                    }
                }
            }
            //更新容器状态
            if (!isIgnoneContainer && !isForward && (shippingOrder?.ORDER_STATUS_SC == OrderStatus.Shipped || shippingOrder?.ORDER_STATUS_SC == OrderStatus.PartShipped)) {
                // User, session id and task context are captured on the calling thread so the
                // background task can reuse them, and SetTaskContext applies the captured context
                // inside that task.
                var loginUser = UserContext.GetLoginUser();
                var sessionId = UserContext.GetUserSessionID();
                var task = new TaskContext();
                //使用异步更新容器状态
                ScopedTask.Run(taskUnity => {
                    task.SetTaskContext();
                    AsynUpdateShippingContainerStatusToShipping(shippingOrder.SHIPPING_ORDER_ID, loginUser, sessionId, whGid);
                });
            }
        }


        /// <summary>
        /// 新版本完成后处理
        /// isForward:true为预设操作，false为正式操作
        /// </summary>
        public void NewDoSomethingAfterShipping(shipping_order shippingOrder, bool isForward) {
            // This is the synchronous counterpart: containers are updated in the current context
            // before the close-order event, and no commit happens here, so the caller owns the
            // transaction.
            if (!isForward && (shippingOrder?.ORDER_STATUS_SC == OrderStatus.Shipped || shippingOrder?.ORDER_STATUS_SC == OrderStatus.PartShipped)) {
                _unity.Resolve<ShippingContainerService>().NewUpdateStatusToShipping(shippingOrder);
            }
            if (!isForward) {
                if (shippingOrder?.ORDER_STATUS_SC == OrderStatus.Shipped) {
                    CacheSysSetting cache = _unity.Resolve<CacheSysSetting>();
                    cache.Register(shippingOrder.OWNER_ID, "SYS-10149");
                    if (cache.IsSettingSwitchOn("SYS-10149", shippingOrder.OWNER_ID) && shippingOrder.ORDER_STATUS_SC == OrderStatus.Shipped) {
                        _unity.Resolve<MessageTool>().SaveUdfPostEventLog(C.R("发货完成后关闭订单"), shippingOrder.Map<shipping_order, ShippingOrderQueryDTO>(new ShippingOrderQueryDTO()), shippingOrder.SHIPPING_ORDER_ID, shippingOrder.WH_ID + shippingOrder.SHIPPING_ORDER_ID);
                    }
                }
            }
        }

        /// <summary>
        /// 校验比较数量大小(整体库存可用数量)
        /// </summary>
        /// <param name="lotId"></param>
        /// <param name="locId"></param>
        /// <param name="qty"></param>
        /// <param name="lpnId"></param>
        /// <param name="caseNo"></param>
        /// <param name="qtyTips"></param>
        public void CheckQtyOverInvAvailableQty(IWmsWorkContext unity, decimal qty, string lotId, string locId, string lpnId, string caseNo, string qtyTips) {
            // The inventory row is looked up by its composite key of lot, location, LPN and case
            // number.
            var vinv = unity.Resolve<CrudRepositoryBase>().GetByID<vinventory>(lotId, locId, lpnId, caseNo);
            if (vinv == null) {
                throw new BusinessException(C.R("库存LOT[" + lotId + "]LOC[" + locId + "]LPN[" + lpnId + "]CASE[" + caseNo + "]不存在,请检查!"));
            }
            // A null available quantity counts as zero. For example, qty 5 against 3 available
            // throws, while qty 3 against 3 passes.
            if (qty > vinv.AVAILABLE_QTY.GetValueOrDefault()) {
                throw new BusinessException(C.R($"{qtyTips}[{qty}]大于库存LOT[{lotId}]LOC[{locId}]LPN[{lpnId}]CASE[{caseNo}]可用量[{vinv.AVAILABLE_QTY.GetValueOrDefault()}],请检查!"));
            }
        }

        /// <summary>
        /// 判断货主是否启用装载流程模式
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        public bool IsProcessLoadFlow(IWmsWorkContext unity, string ownerId) {

            // This returns whether switch SYS-10096 is on for the given owner.
            var cache = unity.Resolve<CacheSysSetting>();
            cache.Register(ownerId, "SYS-10096");
            bool result = cache.IsSettingSwitchOn("SYS-10096", ownerId);
            return result;
        }

        /// <summary>
        /// 异步点击发货后，更新容器状态
        /// </summary>
        /// <param name="shippingOrderId"></param>
        private void AsynUpdateShippingContainerStatusToShipping(string shippingOrderId, DTO_LOGIN_USER_INFO user, string userssid, string whGid) {
            //不能通过上下文获取service，因为发货后的异步操作，会导致当前请求的上下文和操作表通过数据上下文锁不一致
            using (var tranUnity = UnityTool.GetCreateChildContainer(whGid)) {
                // The service is resolved from the child container, not from the request context,
                // and the container is disposed once the update finishes.
                try {
                    var shippingContainerService = tranUnity.Resolve<ShippingContainerService>();
                    shippingContainerService.UpdateStatusToShipping(shippingOrderId, user, userssid);
                }
                catch(Exception e) {
                    // Failures are swallowed and logged at info level with the serialized
                    // exception, so the shipping caller never sees them.
                    LogEx.LogInfo(C.R("出库单[" + shippingOrderId + @"]发货更新容器状态异常[" + JsonConvert.JsonSerializer(e, false) + "]"));
                }
            }
        }

        /// <summary>
        /// 异步推送出库消息通知
        /// </summary>
        /// <param name="editDto"></param>
        public void SendShippingOrderAppointmentMessage(ShippingOrderEditDTO editDto, DTO_LOGIN_USER_INFO user, string userssid, bool isCreate = true) {
            // Only orders with IS_APPOINTMENT exactly "Y" send a message; null, empty or any other
            // value returns with nothing saved.
            if (string.IsNullOrEmpty(editDto.IS_APPOINTMENT) || "Y" != editDto.IS_APPOINTMENT) {
                return;
            }
            var orderId = editDto.SHIPPING_ORDER_ID;
            ShippingOrderEditDTO data = new ShippingOrderEditDTO();
            CrudRepositoryBase _scmWmsCrudRepository = _unity.Resolve<CrudRepositoryBase>();
            // The message is built from what the repository returns for this order id, mapped into
            // a fresh DTO, not from the fields of editDto.
            v_shipping_list shippingOrder = _scmWmsCrudRepository.Get<v_shipping_list>(n => n.SHIPPING_ORDER_ID == orderId);
            WmsAutoMapper.Mapper.Map<v_shipping_list, ShippingOrderEditDTO>(shippingOrder, data);
            var shippingOrderDetails = _scmWmsCrudRepository.GetByQuery<v_shipping_detail_list>(x => x.SHIPPING_ORDER_ID == orderId).ToList();
     
            //处理发货单明细信息
            if (shippingOrderDetails?.Count > 0) {
                data.ShippingOrderDetailList = WmsAutoMapper.Mapper.Map<List<v_shipping_detail_list>, List<ShippingOrderDetailEditDTO>>(shippingOrderDetails);
            }
            // The payload is serialized on the calling thread, so the background task captures
            // only the finished string.
            var dataStr = JsonConvert.JsonSerializer(data, false);
            // isCreate chooses between the creation and update event names; both are saved on a
            // background task under the user's TTID and the order id.
            if (isCreate) {
                ScopedTask.Run(taskUnity => {
                    MessageTool.SaveEventLog("WMS", C.R("AMS预约推单出库"), dataStr, user, userssid, user.TTID, String.Empty, String.Empty, orderId);
                });
            } else {
                ScopedTask.Run(taskUnity => {
                    MessageTool.SaveEventLog("WMS", C.R("AMS预约推单出库更新"), dataStr, user, userssid, user.TTID, String.Empty, String.Empty, orderId);
                });
            }
        }
    }
}
