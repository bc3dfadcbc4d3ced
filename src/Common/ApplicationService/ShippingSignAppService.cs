/*
 * Signs a whole shipping order. Sign sends a pre-sign event, then locks the order and holds back
 * commits. It loads the order through the related-data cache and reads its ship histories. It
 * checks the order status and the quantity still open, then rebuilds one sign detail per history
 * line. It raises each history line's sign quantity to its shipped quantity, sets the order's
 * total sign quantity, logs the operation and commits once. The login user read in the constructor
 * supplies the SIGNER written on every detail and history edit.
 */
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using System.Linq;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class ShippingSignAppService:AppServiceBase
    {
        public ShippingSignAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // The services and data the sign steps read, of the request, as the other app services take theirs.
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            signService = unity.Resolve<IShippingSignService>();
            historyService = unity.Resolve<IShippingHistoryService>();
            shippingOrderService = unity.Resolve<IShippingOrderService>();
            orderRelateData = unity.Resolve<CacheShippingOrderRelatedData>();
        }

        private IShippingSignService signService = null;
        private IWmsWorkContext unity = null;
        private CrudRepositoryBase repo = null;
        private DTO_LOGIN_USER_INFO user = null;
        private IShippingHistoryService historyService = null;
        private IShippingOrderService shippingOrderService = null;
        private CacheShippingOrderRelatedData orderRelateData = null;

        /// <summary>
        /// The pre-event goes out before the lock is taken and before any check runs.
        /// </summary>
        public void Sign(string orderId)
        {
            SignOrderPreSendMessage(orderId);
            // The lock is named orderSign and keyed by the order id, and the next line scopes it
            // to the warehouse.
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("orderSign", orderId))
            {
                locker.SetWhId(CommonMethod.GetWhGid(Unity));
                locker.Lock();
                // Commits from the steps below are held back until ResetCommit, so the deletes,
                // creates and edits are committed together by the single Commit at the end.
                UnitOfWorkWrap.ProhibitCommit();
                //避免重复数据获取
                orderRelateData.Register(orderId);
                var order = orderRelateData.GetOrder();

                var histories = historyService.Gets(orderId);
                var signs = signService.GetDetails(orderId);

                // Both checks run before DeleteDetails, so an order that fails them keeps its
                // existing sign details.
                CheckeOrderStatus(order);
                CheckeCanSignDetails(order, histories);
                var signEditDtoList = new List<ShippingSignDetailEditDTO>();

                // Old sign details are removed and rebuilt, one per history line, so signing again
                // replaces the details rather than adding to them.
                signService.DeleteDetails(orderId);
                foreach (var history in histories)
                {
                    var detail = GenerateSignEditDto(history);
                    signService.CreateDetail(detail);
                    // The change is shipped minus signed, so the history's new SIGN_QTY becomes
                    // its shipped quantity. For example, shipped 10 and signed 4 gives a change of
                    // 6, and 4 + 6 = 10 marks the line Signed.
                    var historyEdit = GenerateSignHistoryEditDto(history, (history.SHIPPED_QTY ?? 0) - (history.SIGN_QTY ?? 0));
                    historyService.Edit(historyEdit);
                    signEditDtoList.Add(detail);
                }
                // Each rebuilt detail signs its line's full shipped quantity, so the order total
                // becomes the sum shipped over all history lines.
                UpdateOrderSign(orderId, signEditDtoList);
                AddOperation(Service.OperationLog.Operation.Sign, orderId);
                UnitOfWorkWrap.ResetCommit();
                AppServiceCommon.Commit(this);
            }
        }
        /// <summary>
        /// With a history line, it maps that line, gives it a new sign number and signs the full
        /// shipped quantity. Otherwise it maps the given sign detail and keeps its number and
        /// quantity. Both paths stamp the current user and time.
        /// </summary>
        private ShippingSignDetailEditDTO GenerateSignEditDto(shipping_detail_history history = null, shipping_sign_detail sign = null)
        {
            if (history!=null)
            {
                var d = AutoMapperTool.Map<shipping_detail_history, ShippingSignDetailEditDTO>(history);
                d.SIGN_NUM = GenerateSignNum();
                d.SIGN_QTY = history.SHIPPED_QTY;
                d.SIGNER = user.UserID;
                d.SIGN_DATE = DateTime.Now;
                return d;
            }
            else
            {
                var d = AutoMapperTool.Map<shipping_sign_detail, ShippingSignDetailEditDTO>(sign);
                d.SIGNER = user.UserID;
                d.SIGN_DATE = DateTime.Now;
                return d;
            }
        }
        /// <summary>
        /// The new SIGN_QTY is the old one plus the change, floored at 0. Strictly between 0 and
        /// shipped gives PartSigned, equal to shipped gives Signed, and 0 gives Open with signer
        /// and date cleared. The zero check runs last, so shipped 0 with signed 0 ends Open. With
        /// signed 3 and change -5, the result is -2, floored to 0, so Open. A quantity above
        /// shipped keeps the status mapped from the history.
        /// </summary>
        private ShippingDetailHistoryEditDTO GenerateSignHistoryEditDto(shipping_detail_history history,decimal changeSignQty)
        {
            var d = AutoMapperTool.Map<shipping_detail_history, ShippingDetailHistoryEditDTO>(history);
            d.SIGNER = user.UserID;
            d.SIGN_DATE = DateTime.Now;
            d.SIGN_QTY = (history.SIGN_QTY ?? 0) + changeSignQty;
            d.SIGN_QTY = d.SIGN_QTY > 0 ? d.SIGN_QTY : 0;
            if(d.SHIPPED_QTY > d.SIGN_QTY && d.SIGN_QTY > 0)
            {
                d.SIGN_STATUS = OrderSignStatus.PartSigned;
            }
            if(d.SHIPPED_QTY == d.SIGN_QTY)
            {
                d.SIGN_STATUS = OrderSignStatus.Signed;
            }
            if(d.SIGN_QTY == 0)
            {
                d.SIGN_STATUS = OrderSignStatus.Open;
                d.SIGNER = string.Empty;
                d.SIGN_DATE = null;
            }
            return d;
        }
        /// <summary>
        /// The order id is registered again before GetOrder, so the order updated is the one for
        /// this id.
        /// </summary>
        private void UpdateOrderSign(string orderId, List<ShippingSignDetailEditDTO> signs)
        {
            orderRelateData.Register(orderId);
            var order = orderRelateData.GetOrder();
            order.TOTAL_SIGN_QTY = signs.Sum(s => s.SIGN_QTY);
            repo.Update(order);
        }
        /// <summary>
        /// The number is a 14-digit timestamp to the second followed by 0 to 99 from a GUID hash.
        /// Numbers made in the same second differ only in that suffix, which may be one or two
        /// digits long.
        /// </summary>
        private static string GenerateSignNum()
        {
            return $"{DateTime.Now.ToString("yyyyMMddHHmmss")}{Math.Abs(Guid.NewGuid().GetHashCode() % 100)}";
        }
        /// <summary>
        /// Throws when the summed sign quantities of the given details exceed the history line's
        /// shipped quantity.
        /// </summary>
        private void CheckSignQty(shipping_detail_history history, List<shipping_sign_detail> signs)
        {
            if (signs.Sum(a => a.SIGN_QTY) > history.SHIPPED_QTY)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("签收数量大于对应发货明细的发货数量"));
            }
        }

        /// <summary>
        /// Only orders in Shipped or Closed status pass.
        /// </summary>
        private void CheckeOrderStatus(shipping_order order)
        {
            if (!new List<int> { OrderStatus.Shipped, OrderStatus.Closed }.Contains(order.ORDER_STATUS_SC))
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]状态不是发货或关闭状态"), Quantum.FrameWorkCore.WebUI.C.R("SHIPPING_ORDER_ID"), order.SHIPPING_ORDER_ID));
            }
        }
        /// <summary>
        /// A null list and an empty list both throw.
        /// </summary>
        private void CheckeHasSignDetails(shipping_order order, List<shipping_sign_detail> signs)
        {
            if (signs == null || signs.Any() == false)
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]没有可取消的签收信息"), Quantum.FrameWorkCore.WebUI.C.R("SHIPPING_ORDER_ID"), order.SHIPPING_ORDER_ID));
            }
        }
        /// <summary>
        /// Passes only if at least one line has shipped more than signed, with a null SIGN_QTY
        /// counted as 0. A line with shipped 5 and signed 5 gives 0 and does not count, and a null
        /// list throws.
        /// </summary>
        private void CheckeCanSignDetails(shipping_order order, List<shipping_detail_history> hiss)
        {
            if (hiss == null || hiss.Any(a => a.SHIPPED_QTY - (a.SIGN_QTY ?? 0) > 0) == false)
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]没有可签收的收货明细"), Quantum.FrameWorkCore.WebUI.C.R("SHIPPING_ORDER_ID"), order.SHIPPING_ORDER_ID));
            }
        }
        /// <summary>
        /// Any earlier signing throws: a positive order total, a positive sum of history sign
        /// quantities, or any sign detail at all.
        /// </summary>
        private void CheckeCanSignOrder(shipping_order order, List<shipping_detail_history> hiss, List<shipping_sign_detail> sings)
        {
            if ((order.TOTAL_SIGN_QTY > 0) || hiss.Sum(a => a.SIGN_QTY) > 0 || sings.Any())
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]已经有签收信息不允许整单签收"), Quantum.FrameWorkCore.WebUI.C.R("SHIPPING_ORDER_ID"), order.SHIPPING_ORDER_ID));
            }
        }

        /// <summary>
        /// The sign pre-event (OUT_PRE_SIGN) for the order, sent before signing as the other pre-send
        /// messages are.
        /// </summary>
        private void SignOrderPreSendMessage(string orderId)
        {
            var whConfig = Unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
            var messageTool = Unity.Resolve<SCM.WMS7.Service.Tools.MessageTool>();
            // The event code is registered on the resolved tool before the begin log is sent, and
            // that log carries the warehouse id and the order id.
            messageTool.RegisterStandardPreEventCode(SCM.WMS7.Service.Tools.StandardPreEventCode.OUT_PRE_SIGN);
            messageTool.SendPreStandardBeginEventLog(new { WH_ID = whConfig.WH_ID, SHIPPING_ORDER_ID = orderId }, orderId, 30);
        }

        /// <summary>
        /// Logs the operation against the shipping order.
        /// </summary>
        private void AddOperation(Service.OperationLog.Operation operation, string orderId)
        {
            Unity.Resolve<Service.OperationLog.IOperationLogProcessor>().Log(new Service.OperationLog.OperationInfo
            {
                BussnessId = orderId,
                OperationModule = Service.OperationLog.OperationModule.SHIPPING_ORDER,
                Operation = operation
            });
        }
    }
}
