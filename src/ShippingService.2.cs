/*
 * Runs the shipping-order workflow steps: quick shipping applies each configured processor to an
 * order's detail lines, reversing a wave close calls RevokerClosed on every shipping order of the
 * given closed waves inside one database transaction, and revoking a close works out an order's
 * earlier status from its process history. Init must come first; it loads the order by internal or
 * either external id into _order and clears fields tied to the order loaded before. The Check
 * methods throw BusinessException to stop a flow when the order is missing, in a forbidden status,
 * or has process steps that no processor handles.
 */
using Dapper;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.FrameworkCore.Log;
using Quantum.FrameworkCore.Service;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.WebUI.DTO;
using SCM.Contract.Common.Other;
using SCM.Contract.ConvertValue.DTO;
using SCM.Contract.Log;
using SCM.Contract.Mobile.Mobile;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WebApi;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.LightModel;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.DTO.API;
using Microsoft.EntityFrameworkCore;
using EFCore.ExtendFunction;
using SCM.WMS7.DTO.ExtendModel;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.RoleManage;
using SCM.Contract.Common.IService;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.WMS7.IService;

namespace SCM.WMS7.Service
{
    public partial class ShippingService : IShippingService
    {
        #region OrderClosed

        /// <summary>
        /// Walks back through the process list to find the status an order takes when its close is
        /// revoked. It takes the latest step before reviewProcess that has left New. If that step's
        /// code is a configured order status, a completed step yields its code and a processing
        /// step yields its code minus 5 (40 in progress gives 35). A step whose code is not an
        /// order status recurses to the step before it.
        /// </summary>
        private int GetRevokerClosedOrderStatus(shipping_process_list reviewProcess)
        {
            // First throws when no earlier step has moved past New, so the recursion can go no
            // further back than that.
            var lastProcess = AllProcess.Where(n => n.SEQ_NO < reviewProcess.SEQ_NO && n.PROCESS_STATUS > ProcessStatus.New)
                .OrderByDescending(n => n.SEQ_NO)
                .First();

            // Only numeric codes are kept, because they are compared with the integer
            // EXECUTE_OPSTEP_SC.
            var orderStatuss = new SysCodeSetting(SysCodeSetting.ORDER_STATUS, _unity).GetDetails(SysCodeSetting.ORDER_STATUS)
                .Where(w => w.SYS_CODE.IsInt()).Select(s => Convert.ToInt32(s.SYS_CODE)).ToList();

            if (orderStatuss.Contains(lastProcess.EXECUTE_OPSTEP_SC))
            {
                if (lastProcess.PROCESS_STATUS == ProcessStatus.Complete)
                {
                    return lastProcess.EXECUTE_OPSTEP_SC;
                }
                else if (lastProcess.PROCESS_STATUS == ProcessStatus.Processing)
                {
                    return lastProcess.EXECUTE_OPSTEP_SC - 5;
                }
            }
            else
            {
                return GetRevokerClosedOrderStatus(lastProcess);
            }

            // Reached when the step is an order status but is neither Complete nor Processing.
            return CommonStatus.New;
        }

        #endregion

        #region 快速发货

        /// <summary>
        /// 快速发货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void QuickShipped(string shippingOrderId)
        {
            Init(shippingOrderId);

            CheckOrderExist();
            // CheckOrderStatus treats its arguments as forbidden statuses, so this rejects an
            // order still in New, as well as any Cancelled or Closed order, before any processor
            // runs.
            CheckOrderStatus(OrderStatus.New);

            // Processors that need processing run in ascending Step order, and the outer loop is
            // the step, so every detail line passes one step before any line starts the next.
            foreach (var processor in _processInfo.Where(n => n.IsNeedProcess).OrderBy(n => n.Step))
            {
                foreach (var item in Details)
                {
                    processor.Processor.SetProcessData(item, true, true, _order, true);
                    processor.Processor.Exceute();
                }
            }
            // Order-level processors run once for the order and get the identifier exactly as the
            // caller passed it, which may be an external id matched by GetOrder.
            foreach (var processor in _processInfo.Where(n => n.IsNeedProcess == false && n.OrderProcessor != null))
            {
                processor.OrderProcessor.Exceute(shippingOrderId);
            }
        }

        #endregion
               

        #region 波次单取消关闭

        /// <summary>
        /// Reverses the close of a set of waves as one all-or-nothing operation. Every wave must be
        /// Closed and every shipping order in those waves must be Closed; otherwise a single N
        /// result naming the offenders is returned. The method then reopens each order and
        /// recomputes each wave's status. On success it returns one Y result carrying the last wave
        /// id.
        /// </summary>
        public List<SyncResult> WaveOrderRevokerClosed(List<string> waveOrderIds)
        {
            List<SyncResult> result = new List<SyncResult>();
            CrudRepositoryBase crud = _unity.Resolve<CrudRepositoryBase>();
            OutboundCommonMethod method = _unity.Resolve<OutboundCommonMethod>();
            WHConfigQueryDTO whConfigQueryDTO = _unity.Resolve<WHConfigQueryDTO>();
            // Begun on the unit of work's own context, so the per-wave _unitofWork.Commit calls
            // save within it, and the rollback in the catch covers every wave processed so far.
            var taransaction = _unitofWork.DataContext.Database.BeginTransaction();
            string order_id = string.Empty;
            try
            {
                #region 已关闭

                // Wave status is stored as a string, hence the ToString comparison; shipping order
                // status below is compared as an int.
                List<string> orders = crud.GetByQuery<wave>(c => waveOrderIds.Contains(c.WAVE_ID) && c.WAVE_STATUS_SC != CommonStatus.Closed.ToString(), true).ToList().Select(c => c.WAVE_ID).ToList();
                // The early returns leave the transaction to the finally block without committing
                // it, and DATA_ID is still empty at this point.
                if (orders.Count > 0)
                {
                    string text = C.R("WAVE") + string.Join(",", orders) + C.R("Outbound_001114");
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R(text), DATA_ID = order_id });
                    return result;
                }
                List<string> waveDetail = crud.GetByQuery<wave_detail>(c => waveOrderIds.Contains(c.WAVE_ID), true).ToList().Select(c => c.SHIPPING_ORDER_ID).ToList();
                List<string> shippingOrderIds = crud.GetByQuery<shipping_order>(c => waveDetail.Contains(c.SHIPPING_ORDER_ID) && c.ORDER_STATUS_SC != CommonStatus.Closed, true).ToList().Select(c => c.SHIPPING_ORDER_ID).ToList();
                if (shippingOrderIds.Count > 0)
                {
                    string text = C.R("Outbound_001115") + string.Join(",", shippingOrderIds) + C.R("Outbound_001114");
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R(text), DATA_ID = order_id });
                    return result;
                }

                foreach (var _waveId in waveOrderIds)
                {
                    order_id = _waveId;
                    var order_ids = crud.GetByQuery<wave_detail>(c => c.WAVE_ID == _waveId, true).ToList().Select(c => c.SHIPPING_ORDER_ID).ToList();

                    foreach (var item in order_ids)
                    {
                        RevokerClosed(item);
                    }
                    method.UpdateWaveStatus(string.Empty, _waveId, whConfigQueryDTO, _unity);
                    _unitofWork.Commit();
                }

                #endregion
                taransaction.Commit();
                result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = order_id });
            }
            catch (Exception ex)
            {
                // order_id holds the wave that was being processed when the exception was thrown.
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message, DATA_ID = order_id });
                taransaction.Rollback();
            }
            finally
            {
                taransaction?.Dispose();
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Must run before QuickShipped's checks and the Check methods, which all read _order.
        /// </summary>
        public void Init(string shippingOrderId)
        {
            Init(GetOrder(shippingOrderId));
        }

        public void Init(shipping_order order)
        {
            _order = order;
            Reset();
        }

        /// <summary>
        /// Nulls the fields holding data of the previously loaded order so that none of it is
        /// reused for the new one.
        /// </summary>
        private void Reset()
        {
            _allProcess = null;
            _detail = null;
        }

        private shipping_order GetOrder(string shippingOrderId)
        {
            // Matches the internal id or either external id and returns null when nothing matches,
            // which CheckOrderExist then reports.
            return _crud.GetByQuery<shipping_order>(q => q.SHIPPING_ORDER_ID == shippingOrderId
            || q.EXTERNAL_ORDER_ID == shippingOrderId
            || q.EXTERNAL_ORDER_ID2 == shippingOrderId
            , true).FirstOrDefault();
        }

        private List<shipping_order_detail> GetDetails(string shippingOrderId)
        {
            return _crud.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId, true);
        }

        private List<shipping_detail_lot> GetDetailLots(string shippingOrderId)
        {
            return _crud.GetByQuery<shipping_detail_lot>(n => n.SHIPPING_ORDER_ID == shippingOrderId, true);
        }

        private List<shipping_detail_udf> GetDetailUdfs(string shippingOrderId)
        {
            return _crud.GetByQuery<shipping_detail_udf>(n => n.SHIPPING_ORDER_ID == shippingOrderId, true);
        }

        private List<shipping_process_list> GetShippingProcessList(string shippingOrderId)
        {
            return _crud.GetByQuery<shipping_process_list>(n => n.ORDER_ID == shippingOrderId, true);
        }

        private void CheckOrderExist()
        {
            if (_order == null)
            {
                throw new BusinessException(C.R("Outbound_000006"));
            }
        }

        /// <summary>
        /// Every process step except New, Closed and Cancelled must have a matching Step in
        /// _processInfo; the first step without one throws, naming its description.
        /// </summary>
        private void CheckOrderFlow()
        {
            var steps = _processInfo.Select(n => n.Step).ToArray();
            var startOrEndSteps = new[]
            {
                OrderStatus.New,
                OrderOptionStep.Closed,
                OrderOptionStep.Cancelled
            };
            foreach (var process in AllProcess.Where(n => startOrEndSteps.Contains(n.EXECUTE_OPSTEP_SC) == false))
            {
                if (steps.Contains(process.EXECUTE_OPSTEP_SC) == false)
                {
                    throw new BusinessException(C.R("Outbound_000403") + ":" + C.R(process.EXECUTE_OPSTEP_DESCR));
                }
            }
        }

        /// <summary>
        /// The given statuses are forbidden ones. If the order is in any of them, the message lists
        /// the names of those statuses that SysCodeSetting.HasProcess reports. Cancelled and Closed
        /// orders are rejected whatever is passed.
        /// </summary>
        private void CheckOrderStatus(params int[] status)
        {
            if (status.Contains(_order.ORDER_STATUS_SC))
            {
                var sysCodeSetting = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, _unity);
                var names = new List<string>();
                foreach (var orderStatus in status)
                {
                    if (sysCodeSetting.HasProcess(orderStatus))
                    {
                        names.Add(sysCodeSetting.GetDetailName(orderStatus.ToString()));
                    }
                }
                throw new BusinessException(string.Format(C.R("Outbound_000404"), string.Join(",", names)));
            }

            if (_order.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled)
                || _order.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(C.R("Outbound_000405"));
            }
        }

        /// <summary>
        /// Widens the typed rows to objects and delegates to the List&lt;object&gt; overload; a
        /// null list makes ToList throw ArgumentNullException.
        /// </summary>
        public List<object> SaveImportShipping(List<ShippingOrderDetailImportDTO> ImporData)
        {
            return SaveImportShipping(ImporData.ToList<object>());
        }

        /// <summary>
        /// Throws a plain Exception, not a BusinessException, as soon as any error has been
        /// collected.
        /// </summary>
        private void CheckErrorMsg(List<object> errorList)
        {
            if (errorList.Count() > 0)
            {
                throw new Exception(C.R("Outbound_000409"));
            }
        }
    }
}
