/*
 * Checks whether one step in a shipping order's process list may run, and throws a
 * BusinessException with a resource-keyed message at the first rule it breaks.
 * CheckShippingOrderStatus fills in the order data and process list when the caller does not pass
 * them. It then applies one of four rule sets: shipping, IsForward, strict, or lenient. Each rule
 * set compares the target step's SEQ_NO and PROCESS_STATUS with the other steps. Only the shipping
 * rule set calls CheckCancelOrderCanShipping, which decides whether an order marked as cancelled
 * may still ship. UpdateOrderStatus only passes the ids through Plain() to another overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Quantum.Framework;
using Quantum.Framework.Core.NetCore.StandardLib.Provider;
using Quantum.Framework.Core.StandardLib.Extensions;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Mobile.Outbound;
using SCM.WMS7.DTO.Mobile.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Factories;
using SCM.WMS7.Service.Processors;
using SCM.WMS7.DTO.VMC;
using System.Net.Http;
using Newtonsoft.Json;
using SCM.WMS7.DTO.VMC.Http;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Mobile.Inbound;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.InfSetting;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Extensions;
using System.Collections.Concurrent;
using DtmDic = System.Collections.Concurrent.ConcurrentDictionary<decimal?, decimal?>;
using SCM.WMS7.DTO.Dtm;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.DTO.Dtm.BalYan;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        #region Confirm
        /// <summary>
        /// CheckShippingOrderStatus
        /// </summary>
        /// <param name="unity">unity</param>
        /// <param name="orderid">orderid</param>
        /// <param name="execstep">execstep</param>
        /// <param name="IsForward">IsForward</param>
        public void CheckShippingOrderStatus(IWmsWorkContext unity, string orderid, int execstep, bool IsForward = false, bool IsCheckComplete = true, List<shipping_process_list> shippingprocessList = null, bool isCheckExec = true, CacheSysSetting cacheSysSetting = null, ShippingOrderRelatedData relatedData = null, bool isCancelAllowNextPartProcess = true)
        {
            // Null, empty or whitespace ids are rejected before any data is resolved or loaded.
            if (orderid == null || string.IsNullOrWhiteSpace(orderid))
            {
                throw new BusinessException(string.Format("Outbound_000232".R()));
            }
            // Callers can pass a relatedData that is already loaded, so it is reused across
            // checks. Otherwise one is resolved from unity and must be registered with the id
            // before GetAllProcess or GetOrder are called.
            if (relatedData == null)
            {
                relatedData = unity.Resolve<ShippingOrderRelatedData>();
                relatedData.Register(orderid);
            }        
            // An empty list is treated like null, so a caller cannot skip the checks by passing no
            // steps.
            if (shippingprocessList == null || !shippingprocessList.Any())
            {
                shippingprocessList = relatedData.GetAllProcess();
            }
            //正向强制发货
            if (execstep == OrderOptionStep.Shipping && !IsForward)
            {
                var nowstatusModel = shippingprocessList.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Shipping);
                if (nowstatusModel == null)
                {
                    throw new BusinessException("Outbound_000233".R());
                }
                shipping_order smodel = relatedData.GetOrder();
                // Cancellation is checked before the step's own status, so a cancelled order fails
                // with the cancellation message even when its shipping step is already Complete.
                CheckCancelOrderCanShipping(smodel, shippingprocessList);
                // isCheckExec false lets a step that is already Complete be run again, for example
                // a repeated confirm.
                if (isCheckExec && nowstatusModel.PROCESS_STATUS == ProcessStatus.Complete)
                {
                    throw new BusinessException(string.Format("Outbound_000234".R(), nowstatusModel.EXECUTE_OPSTEP_DESCR.R(), nowstatusModel?.EXECUTE_OPSTEP_DESCR.R()));
                }
                // A cacheSysSetting passed by the caller is read first. CacheMethod is used only
                // when that gives null.
                var sysValueModel = cacheSysSetting?.GetSetting("SYS-10073")
                    ?? CacheMethod.GetSysSetting("SYS-10073", unity);
                // On this path the caller's IsCheckComplete argument is overwritten. A VALUE of
                // "Y" selects the lenient rules; any other value, or a missing setting, selects
                // the strict rules.
                IsCheckComplete = sysValueModel != null && sysValueModel.VALUE == "Y" ? false : true;
                if (IsCheckComplete)
                {
                    // Strict rule: any earlier step below Complete blocks shipping, except Pick,
                    // Allocate, Stockup and Wave. Example: Allocate (seq 1, New), Review (seq 2,
                    // Processing), Shipping (seq 3) is blocked by Review. The message names the
                    // first match in list order.
                    var processmodel = shippingprocessList.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && w.PROCESS_STATUS < ProcessStatus.Complete &&
                           w.EXECUTE_OPSTEP_SC != OrderOptionStep.Pick && w.EXECUTE_OPSTEP_SC != OrderOptionStep.Allocate && w.EXECUTE_OPSTEP_SC != OrderOptionStep.Stockup && w.EXECUTE_OPSTEP_SC != OrderOptionStep.Wave).FirstOrDefault();//分配及拣货可强制跳过
                    if (processmodel != null)
                    {
                        throw new BusinessException(string.Format("Outbound_000235".R(), processmodel.EXECUTE_OPSTEP_DESCR.R()));
                    }

                }
                else
                {
                    // Lenient rule: only earlier steps still New block shipping, so a step left in
                    // Processing is allowed through.
                    var processmodel = shippingprocessList.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && w.PROCESS_STATUS == ProcessStatus.New &&
                       w.EXECUTE_OPSTEP_SC != OrderOptionStep.Pick && w.EXECUTE_OPSTEP_SC != OrderOptionStep.Allocate && w.EXECUTE_OPSTEP_SC != OrderOptionStep.Stockup && w.EXECUTE_OPSTEP_SC != OrderOptionStep.Wave).FirstOrDefault();//分配及拣货可强制跳过
                    if (processmodel != null)
                    {
                        throw new BusinessException(string.Format("Outbound_000235".R(), processmodel.EXECUTE_OPSTEP_DESCR.R()));
                    }
                    //如果是强制发货 需要检查复核流程是否已经复核实际物流标识
                    bool existReview = shippingprocessList.Exists(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Review);
                    // When a Review step exists, the lenient rule is tightened again if review is
                    // behind picking.
                    if (existReview)
                    {
                        shipping_order shippingOrder = relatedData.GetOrder();

                        // Example: picked 10, reviewed 8 runs the strict query again, so a
                        // Processing step now blocks. With reviewed 10, or no order found, the
                        // lenient result stands.
                        if (shippingOrder != null && shippingOrder.TOTAL_REVIEWED_QTY < shippingOrder.TOTAL_PICKED_QTY)  //复核量小于拣货量,不能强制发货
                        {
                            processmodel = shippingprocessList.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && w.PROCESS_STATUS < ProcessStatus.Complete &&
                           w.EXECUTE_OPSTEP_SC != OrderOptionStep.Pick && w.EXECUTE_OPSTEP_SC != OrderOptionStep.Allocate && w.EXECUTE_OPSTEP_SC != OrderOptionStep.Stockup && w.EXECUTE_OPSTEP_SC != OrderOptionStep.Wave).FirstOrDefault();//分配及拣货可强制跳过
                        }
                    }
                    // This throws for either the lenient match or the re-run strict match, with
                    // the same message.
                    if (processmodel != null)
                    {
                        throw new BusinessException(string.Format("Outbound_000235".R(), processmodel.EXECUTE_OPSTEP_DESCR.R()));
                    }
                }

            }
            else if (IsForward)
            {
                // On the IsForward path the target is execstep itself, not the Shipping step.
                var nowstatusModel = shippingprocessList.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException("Outbound_000233".R());
                }
                // A step still New cannot take this path unless its step code equals
                // OrderStatus.Cancelled. This error carries the code OT000003.
                if (nowstatusModel.PROCESS_STATUS == ProcessStatus.New && nowstatusModel.EXECUTE_OPSTEP_SC != OrderStatus.Cancelled)
                {
                    throw new BusinessException(string.Format("Outbound_000236".R(), nowstatusModel.EXECUTE_OPSTEP_DESCR.R(), nowstatusModel?.EXECUTE_OPSTEP_DESCR.R()), "OT000003");
                }

                // When false, a later step that is still Processing also blocks, on top of the
                // Complete check below.
                if (!isCancelAllowNextPartProcess)
                {
                    var processmodel = shippingprocessList.Where(w => w.SEQ_NO > nowstatusModel.SEQ_NO && w.PROCESS_STATUS == ProcessStatus.Processing)//下一步在处理中，不允许取消
                    .FirstOrDefault();
                    if (processmodel != null)
                    {
                        throw new BusinessException(string.Format("Outbound_001248".R(), processmodel.EXECUTE_OPSTEP_DESCR.R(), nowstatusModel?.EXECUTE_OPSTEP_DESCR.R()));
                    }

                }
                // Only the first later Complete step in list order is tested. If that step is
                // Wave, nothing is thrown, even if another later step is Complete.
                var processmodel0 = shippingprocessList.Where(w => w.SEQ_NO > nowstatusModel.SEQ_NO && w.PROCESS_STATUS == ProcessStatus.Complete)//下一步如果完成了且不是波次，则不允许取消
                    .FirstOrDefault();
                if (processmodel0 != null && processmodel0.EXECUTE_OPSTEP_SC != OrderOptionStep.Wave)
                {
                    throw new BusinessException(string.Format("Outbound_000237".R(), processmodel0.EXECUTE_OPSTEP_DESCR.R(), nowstatusModel?.EXECUTE_OPSTEP_DESCR.R()));
                }
            }
            else if(IsCheckComplete)
            {
                // Strict rule for non-shipping steps. Unlike the shipping path, only Stockup and
                // Wave are exempt, so an unfinished earlier Pick or Allocate blocks here. A
                // missing step is reported with the code FLOW000002.
                var nowstatusModel = shippingprocessList.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException("Outbound_000233".R(), "FLOW000002");
                }
                // isCheckExec false lets an already Complete step pass. When true, a repeat run
                // fails with the code FLOW000001.
                if (isCheckExec && nowstatusModel.PROCESS_STATUS == ProcessStatus.Complete)
                {
                    throw new BusinessException(string.Format("Outbound_000234".R(), nowstatusModel.EXECUTE_OPSTEP_DESCR.R(), nowstatusModel?.EXECUTE_OPSTEP_DESCR.R()), "FLOW000001");
                }
                // Any earlier step below Complete, that is New or Processing, blocks the target
                // step. Example: Pick (seq 2, Processing) blocks Review (seq 4).
                var processmodel = shippingprocessList.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && w.PROCESS_STATUS < ProcessStatus.Complete &&
                w.EXECUTE_OPSTEP_SC != OrderOptionStep.Stockup && w.EXECUTE_OPSTEP_SC != OrderOptionStep.Wave)
                    .FirstOrDefault();
                if (processmodel != null)
                {
                    throw new BusinessException(string.Format("Outbound_000238".R(), processmodel.EXECUTE_OPSTEP_DESCR.R(), nowstatusModel?.EXECUTE_OPSTEP_DESCR.R()));
                }

            }
            else
            {
                // Lenient rule for non-shipping steps. It uses the same lookup and repeat checks
                // as the strict rule.
                var nowstatusModel = shippingprocessList.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException("Outbound_000233".R(), "FLOW000002");
                }
                if (isCheckExec && nowstatusModel.PROCESS_STATUS == ProcessStatus.Complete)
                {
                    throw new BusinessException(string.Format("Outbound_000234".R(), nowstatusModel.EXECUTE_OPSTEP_DESCR.R(), nowstatusModel?.EXECUTE_OPSTEP_DESCR.R()), "FLOW000001");
                }
                // Only earlier steps still New block here. With Pick (seq 2, Processing), Review
                // (seq 4) may proceed, while Pick (seq 2, New) would stop it.
                var processmodel = shippingprocessList.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && w.PROCESS_STATUS == ProcessStatus.New &&
                 w.EXECUTE_OPSTEP_SC != OrderOptionStep.Stockup && w.EXECUTE_OPSTEP_SC != OrderOptionStep.Wave)
                    .FirstOrDefault();
                if (processmodel != null)
                {
                    throw new BusinessException(string.Format("Outbound_000239".R(), processmodel.EXECUTE_OPSTEP_DESCR.R(), nowstatusModel?.EXECUTE_OPSTEP_DESCR.R()));
                }

            }
        }

        /// <summary>
        /// 校验取消订单可发货
        /// </summary>
        /// <param name="shippingOrder"></param>
        /// <param name="shippingProcessList"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckCancelOrderCanShipping(shipping_order shippingOrder, List<shipping_process_list> shippingProcessList)
        {
            // With no order loaded there is nothing to check, so shipping is not blocked here.
            if (shippingOrder == null)
            {
                return;
            }

            // An empty IS_CANCEL or "N" means the order is not cancelled.
            if (string.IsNullOrEmpty(shippingOrder.IS_CANCEL) || shippingOrder.IS_CANCEL == "N")
            {
                return;
            }

            // "Y" rejects the order outright. Any other non-empty value falls through to the
            // handover checks below.
            if (shippingOrder.IS_CANCEL == "Y")
            {
                throw new BusinessException("订单已取消,不能发货".R());
            }

            // For those orders the Hands step must be in the process list at all.
            var shippingPackInfoProcess = shippingProcessList.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Hands);
            if (shippingPackInfoProcess == null)
            {
                throw new BusinessException(("取消订单" + shippingOrder.SHIPPING_ORDER_ID + "无交接流程，不允许发货").R());
            }

            // The Hands step counts as finished only when its status is Complete and it has a real
            // end date. A null or DateTime.MinValue end date is treated as not handed over.
            if (shippingPackInfoProcess.PROCESS_STATUS != ProcessStatus.Complete
                || shippingPackInfoProcess.EXECUTE_E_DATE == null
                || shippingPackInfoProcess.EXECUTE_E_DATE == DateTime.MinValue
            )
            {
                throw new BusinessException(("取消订单" + shippingOrder.SHIPPING_ORDER_ID + "未交接完成，不允许发货").R());
            }

            return;
        }
        #endregion

        #region Confirm

        #region Enter Multi-Order loop through the entire link

        /// <summary>
        /// Enter Multi-Order loop through the entire link
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <param name="ExecStep"></param>
        /// <param name="IsForward"></param>
        /// <param name="ResList"></param>
        /// <param name="wh"></param>
        /// <param name="shippingDate"></param>
        /// <param name="options"></param>
        public string UpdateOrderStatus(IList<string> shippingOrderIds, int ExecStep, bool IsForward, List<SyncResult> ResList, WHConfigQueryDTO wh = null,
            DateTime? shippingDate = null, ShippingOrderOptions options = null)
        {
            // The id list is converted with Plain() and every other argument is forwarded
            // unchanged, so the result comes from the other overload.
            return UpdateOrderStatus(shippingOrderIds.Plain(), ExecStep, IsForward, ResList, wh, shippingDate, options);
        }

        #endregion


        #endregion
    }
}
