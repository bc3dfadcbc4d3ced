/*
 * Part of the outbound order service that follows up on canceled allocations for orders in waves
 * and writes event-log records for allocation-related actions. For given shipping orders,
 * CancelWavePartAllocated finds their waves whose template has IS_ORDER_ALLOCATED set to "Y". It
 * cancels allocation on those orders, re-runs wave cancellation for the ones now in New status,
 * and marks their entries in the caller's result list as failed. The Send methods build a JSON
 * payload with the order id and the warehouse gid from the work context, then pass it with the
 * current login user and session id to MessageTool.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Implementation;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.BusinessEntity.DTOUI;
using SCM.WMS7.DTO.Filter;
using SCM.WMS7.Model.View;
using System.Transactions;
using SCM.WMS7.Model;
using SCM.WMS7.BusinessEntity.DTO;
using System.Data;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Entity.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Utils;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.Service.Implementation.Outbound;
using SCM.WMS7.Model.Models.View;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model.Models.Entity;
using SCM.WMS7.DTO.Extended;
using SCM.WMS7.Service.Common.CommonTransaction;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Extended.View;
using Quantum.FrameWorkCore;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Extended;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.LockProcessor;
using SCM.WMS7.DTO.Outbound.ShippingOrderExtended;
using SCM.WMS7.Service.Common.ReportHelper;
using SCM.WMS7.Service.Common.WMSPluginMgr;
using SCM.WMS7.Service.Common.Entity.DTO;
using Quantum.Framework.WebApp;
using SCM.WMS7.DTO.Extended.ViewModel;
using SCM.WMS7.Model.Models.View.Code;
using SCM.Contract.Message;
using Microsoft.Extensions.DependencyInjection;
using SCM.WMS7.Service.Common.ShippingOrderExtra;
using SCM.WMS7.Service.Common.ShippingDockMgr;
using Quantum.FrameWorkCore.TreeEx.Model;
using Quantum.FrameWorkCore.TreeEx.TreeCore;
using Quantum.FrameWorkCore.Enums;
using SCM.WMS7.Service.Common.Outbound;
using Quantum.FrameWorkCore.DTO.ConditionConfig;
using SCM.WMS7.Implementation.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Localizer;
using Quantum.FrameWorkCore.WebUI.MsgProcess.NotifyMessage;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库单信息接口处理
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        #region 库存取消部分分配扩展方法

        /// <summary>
        /// 处理波处理模板中为订单分配则需要对波次订单的取消部分分配的行为
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <param name="resList"></param>
        /// <param name="unity"></param>
        private void CancelWavePartAllocated(List<string> shippingOrderIds, List<SyncResult> resList, IWmsWorkContext unity)
        {
            // Every query and processor below comes from the same work context, so the reads and
            // updates go through the repository and processor that the caller's context supplies.
            var dbContext = unity.Resolve<CrudRepositoryBase>();
            // Only wave rows for the given orders are loaded, so each wave group below holds just
            // those of the input orders that sit in that wave, not the wave's full order list.
            var waveDetails = dbContext.GetByQuery<wave_detail>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID));

            // Orders in no wave leave the method with the result list untouched.
            if (waveDetails == null || !waveDetails.Any())
            {
                return;
            }
            Common.Processor.ShippingOrderExtraProcessor.WaveProcessor waveProcessor = unity.Resolve<Common.Processor.ShippingOrderExtraProcessor.WaveProcessor>();
            // Maps WAVE_ID to its detail rows; for example, details (W1,SO1), (W1,SO2), (W2,SO3)
            // give W1 to [SO1,SO2] and W2 to [SO3].
            var waveGrps = waveDetails.GroupBy(p => p.WAVE_ID).ToDictionary(k => k.Key, v => v.ToList());
            var waves = dbContext.GetByQuery<wave>(p => waveGrps.Keys.Contains(p.WAVE_ID));
            var waveTemplateIds = waves.Select(p => p.WAVE_TEMPLATE_ID).Distinct().ToList();
            // Only templates flagged "Y" are kept, so waves built from any other template are
            // skipped entirely.
            var waveTemplates = dbContext.GetByQuery<wave_template>(p => waveTemplateIds.Contains(p.WAVE_TEMPLATE_ID) && p.IS_ORDER_ALLOCATED == "Y");
            if (waveTemplates == null || !waveTemplates.Any())
            {
                return;
            }
            foreach (var waveTempItem in waveTemplates)
            {
                // Picks the waves built from this template; a wave is handled once, under its own
                // template.
                var waveIds = waves.Where(p => p.WAVE_TEMPLATE_ID == waveTempItem.WAVE_TEMPLATE_ID).Select(p => p.WAVE_ID).ToList();
                if (waveIds.Any())
                {
                    foreach (var waveId in waveIds)
                    {
                        List<string> tempShippingOrderIds;
                        // Guards against a wave id with no group, which leaves
                        // tempShippingOrderIds unassigned and skips the wave.
                        if (waveGrps.ContainsKey(waveId))
                        {
                            tempShippingOrderIds = waveGrps[waveId].Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
                            // The wave's orders are sent to CancelAllocate as one comma-joined
                            // string, for example "SO1,SO2", and the second argument is passed as
                            // null.
                            var cancelAllocatedRes = CancelAllocate(string.Join(",", tempShippingOrderIds), null, unity);
                            // Failures are read only from entries whose IS_OK is "N"; a null
                            // result from CancelAllocate counts as no failures.
                            var fails = cancelAllocatedRes?.Where(p => p.IS_OK == "N").ToList();
                            // Failures are only logged; they neither stop the loop nor change
                            // resList, and later steps still run for this wave.
                            if (fails != null && fails.Any())
                            {
                                var sbuilder = new StringBuilder();
                                fails.ForEach(p =>
                                {
                                    sbuilder.Append($"DATA_ID:{p.DATA_ID},IS_OK:{p.IS_OK},ERROR_MSG:{p.ERROR_MSG}");
                                });
                                // The log line names the current wave but lists all order ids
                                // passed to the method, not only this wave's orders.
                                LogEx.LogInfo($"波次单[{waveId}],出库订单[{string.Join(",", shippingOrderIds)}]取消部分分配失败结果[{sbuilder.ToString()}]");
                            }
                            // Only orders of this wave that are in New status after the cancel are
                            // picked; orders in other statuses get no wave processing and keep
                            // their result entries.
                            var allocatedShippingOrderIds = dbContext.GetQueryableByQuery<shipping_order>(p => tempShippingOrderIds.Contains(p.SHIPPING_ORDER_ID) && p.ORDER_STATUS_SC == OrderStatus.New).Select(s => s.SHIPPING_ORDER_ID).ToList();
                            if (allocatedShippingOrderIds != null && allocatedShippingOrderIds.Any())
                            {
                                // Init is called with the order id before CancelShippingOrder, and
                                // one processor instance is reused for every order.
                                foreach (string soId in allocatedShippingOrderIds)
                                {
                                    //取消部分分配后合开计算
                                    waveProcessor.Init(soId);
                                    waveProcessor.CancelShippingOrder(soId);
                                }
                                // Every order picked above has its result entries matched by
                                // DATA_ID and overwritten.
                                foreach (var sucessOrderId in allocatedShippingOrderIds)
                                {
                                    // An order may have several entries in resList, and each one
                                    // is changed; an order with no entry is skipped.
                                    var checkResTemps = resList.Where(p => p.DATA_ID == sucessOrderId).ToList();
                                    if (checkResTemps != null && checkResTemps.Any())
                                    {
                                        foreach (var temp in checkResTemps)
                                        {
                                            temp.IS_OK = "N";
                                            // The message comes from the localized resource key
                                            // through C.R, replacing any earlier message in the
                                            // entry.
                                            temp.ERROR_MSG = C.R("Outbound_001085");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region 接口发送事件消息

        /// <summary>
        /// 订单分配检查通过发出消息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="shippingOrderId"></param>
        private void SendOrderStockupedMessage(IWmsWorkContext unity, string shippingOrderId)
        {
            // Wraps the single id in a one-element list, and the cast sends the call to the
            // overload that takes IEnumerable<string>.
            SendOrderStockupedMessage(unity, (IEnumerable<string>)new List<string> { shippingOrderId });
        }

        /// <summary>
        /// 发送分配时单个订单明细据对应事件
        /// </summary>
        /// <param name="whid"></param>
        /// <param name="shippingOrderId"></param>
        /// <param name="lineId"></param>
        public void SendOrderDetailAllocatedMessage(IWmsWorkContext unity, string whid, string shippingOrderId, string lineId)
        {
            // The user and session are read from the ambient user context, not from the work
            // context, so they reflect whoever is running the current request.
            var loginUser = UserContext.GetLoginUser();
            var userSessionId = UserContext.GetUserSessionID();
            var whGid = CommonMethod.GetWhGid(unity);
            // The anonymous object becomes the JSON payload, so its property names
            // shippingOrderId, lineId and whGid are the payload keys. The event title is localized
            // through C.R, and the warehouse is read from the work context.
            MessageTool.SaveEventLog("WMS", C.R("WMS订单分配"), JsonConvert.JsonSerializer(new { shippingOrderId, lineId, whGid }, false), loginUser, userSessionId, null, null, null, null, CommonMethod.GetWh(unity), false, false);
        }

        /// <summary>
        /// 发送出库取消分配产生消息记录
        /// </summary>
        /// <param name="whid"></param>
        /// <param name="shippingOrderId"></param>
        /// <param name="pickId"></param>
        public void SendCancelOrderDetailAllocateMessage(IWmsWorkContext unity, string whid, string shippingOrderId, string pickId)
        {
            var loginUser = UserContext.GetLoginUser();
            var userSessionId = UserContext.GetUserSessionID();
            var whGid = CommonMethod.GetWhGid(unity);
            // Uses SaveBeginEventLog with the final flag true, unlike the allocation message
            // above, which uses SaveEventLog. Its payload carries pickId in place of lineId.
            MessageTool.SaveBeginEventLog("WMS", C.R("WMS订单取消分配"), JsonConvert.JsonSerializer(new { shippingOrderId, pickId, whGid }, false), loginUser, userSessionId, null, null, null, null, CommonMethod.GetWh(unity), true);
        }

        /// <summary>
        /// 发送库存调整记录
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="shippingOrderId"></param>
        /// <param name="title"></param>
        /// <param name="pickIds"></param>
        public void SendBeginEventLog(IWmsWorkContext unity, string shippingOrderId, string title, List<String> pickIds = null)
        {
            var loginUser = UserContext.GetLoginUser();
            var userSessionId = UserContext.GetUserSessionID();
            var whGid = CommonMethod.GetWhGid(unity);
            // The title is passed through as given, not localized here. pickIds defaults to null
            // and is serialized as it is, beside shippingOrderId and whGid.
            MessageTool.SaveBeginEventLog("WMS", title, JsonConvert.JsonSerializer(new { shippingOrderId, whGid, pickIds }, false), loginUser, userSessionId, null, null, null, null, CommonMethod.GetWh(unity), true);
        }
        #endregion
    }
}
