using System.Collections.Generic;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.ServiceProxy;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Threading;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.JQGrid;
using Quantum.Framework;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Create;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.ReportServer;
using SCM.WMS7.Service.Tools;
using WmsAutoMapper;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Validates;
using System.Data.SqlClient;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.CreationProcessor;
using SCM.WMS7.DTO.Common.Print;
using SCM.WMS7.DTO.Layout;
using Quantum.FrameWorkCore.ValidateEx;
using Quantum.FrameWork.Message;
using SCM.WMS7.Service.JsonWebMessaging;
using SCM.WMS7.Service.ColorMessage;
using SCM.WMS7.Model.Base;
using SCM.WMS7.StrategyHandler;
using SCM.WMS7.DTO.Excels;
using SCM.WMS7.Service.EdiService;
using SCM.WMS7.Repository.OutBound;
using SCM.WMS7.Service.CloudService;
using SCM.WMS7.Service.Common.Logger;
using WMS7.Service.OutBound;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 根据订单配单模式，生成配单模式与订单列表字典
        /// </summary>
        /// <param name="orders"></param>
        /// <param name="unity"></param>
        /// <returns>若生成配单模式字典失败则返回NULL，成功则返回数据</returns>
        private Dictionary<string, List<shipping_order>> GenerateDistributionModeOrderDic(List<shipping_order> orders, IWmsWorkContext unity)
        {
            Dictionary<string, List<shipping_order>> res = new Dictionary<string, List<shipping_order>>();

            var crud = unity.Resolve<CrudRepositoryBase>();

            var waveIds = orders.Select(x => x.WAVE_ID).Distinct().ToList();
            var waveDic = crud.GetByIDs<wave>(x => x.WAVE_ID, waveIds, false)
                .Where(x => !string.IsNullOrWhiteSpace(x.WAVE_TEMPLATE_ID)).ToDictionS(x => x.WAVE_ID, x => x.WAVE_TEMPLATE_ID);
            // A wave counts only if it has a non-blank template id. If none qualifies, an empty
            // dictionary comes back with none of the three bucket keys, so callers must not index
            // "customer", "order" or "normal" blindly.
            if (!waveDic.Any())
            {
                return res;
            }
            var waveTemplateIds = waveDic.Values.ToList();
            var waveTemplateDic = crud.GetByIDs<wave_template>(x => x.WAVE_TEMPLATE_ID, waveTemplateIds, false)
                .Where(x => !string.IsNullOrWhiteSpace(x.DISTRIBUTION_MODE)).ToDictionS(x => x.WAVE_TEMPLATE_ID, x => x.DISTRIBUTION_MODE);
            // Same early exit when no template has a non-blank distribution mode. The buckets are
            // never created, so every order is left out rather than filed under "normal".
            if (!waveTemplateDic.Any())
            {
                return res;
            }

            // All three keys exist from here on, even if a bucket stays empty.
            res.Add("customer", new List<shipping_order>());
            res.Add("order", new List<shipping_order>());
            res.Add("normal", new List<shipping_order>());

            foreach (var item in orders.GroupBy(x => x.WAVE_ID))
            {
                var orderList = item.ToList();
                //获取配单模式
                var waveTempId = item.Key != null && waveDic.ContainsKey(item.Key) ? waveDic[item.Key] : string.Empty;
                if (string.IsNullOrWhiteSpace(waveTempId))
                {
                    res["normal"].AddRange(orderList);
                }
                else
                {
                    var distri = waveTemplateDic.ContainsKey(waveTempId) ? waveTemplateDic[waveTempId] : string.Empty;
                    // Mode "10" goes to "order" and "20" to "customer". Any other value, or a
                    // template missing from the lookup, falls to "normal". For example, wave W1
                    // with template T1 in mode "10" and wave W2 with no template give W1's orders
                    // in "order", W2's in "normal", and an empty "customer".
                    if (distri == "10")
                    {
                        // This sets the flag on the caller's own order objects, not on copies.
                        // Only orders in mode "10" are flagged.
                        orderList.ForEach(x => x.IS_SKU_SUMMARY_ALLOCATE = Y.Yes);
                        res["order"].AddRange(orderList);
                    }
                    else if (distri == "20")
                    {
                        res["customer"].AddRange(orderList);
                    }
                    else
                    {
                        res["normal"].AddRange(orderList);
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// 取消订单相关波次单部分已分配单据(非全部订单完成)
        /// </summary>
        /// <param name="shippingOrderIds">取消到分配的出库单</param>
        /// <param name="resList">订单分配集合</param>
        /// <param name="unity"></param>
        private void CancelWavePartAllocated(List<string> shippingOrderIds, List<SyncResult> resList, IWmsWorkContext unity)
        {
            var crud = unity.Resolve<CrudRepositoryBase>();

            var waveDetails = crud.GetByQuery<wave_detail>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID), true);
            if (waveDetails == null || !waveDetails.Any())
            {
                return;
            }

            var wpro = unity.Resolve<Common.Processor.ShippingOrderExtraProcessor.WaveProcessor>();

            var waveGrps = waveDetails.GroupBy(p => p.WAVE_ID).ToDictionary(k => k.Key, v => v.ToList());

            var waves = crud.GetByQuery<wave>(p => waveGrps.Keys.Contains(p.WAVE_ID), true);

            var waveTemplateIds = waves.Select(p => p.WAVE_TEMPLATE_ID).Distinct().ToList();
            // Only templates with IS_ORDER_ALLOCATED set qualify. Waves under any other template
            // are left allocated as they are.
            var waveTemplates = crud.GetByQuery<wave_template>(p => waveTemplateIds.Contains(p.WAVE_TEMPLATE_ID) && p.IS_ORDER_ALLOCATED == Y.Yes, true);

            if (waveTemplates == null || !waveTemplates.Any())
            {
                return;
            }
            foreach (var waveTempItem in waveTemplates)
            {
                var waveIds = waves.Where(p => p.WAVE_TEMPLATE_ID == waveTempItem.WAVE_TEMPLATE_ID).Select(p => p.WAVE_ID).ToList();
                if (waveIds.Any())
                {
                    foreach (var waveid in waveIds)
                    {
                        var tempShippingOrderIds = new List<string>();
                        if (waveGrps.ContainsKey(waveid))
                        {
                            tempShippingOrderIds = waveGrps[waveid].Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
                            // This cancels allocation only for those orders of this wave that were
                            // in shippingOrderIds, because waveDetails was filtered by that list.
                            // Failed cancellations are logged and the loop goes on; the failures
                            // are not passed back to the caller.
                            var res = CancelAllocate(string.Join(",", tempShippingOrderIds), null, unity);
                            var errSres = res?.Where(p => p.IS_OK == Y.No).ToList();
                            if (errSres != null && errSres.Any())
                            {
                                StringBuilder sbuilder = new StringBuilder();
                                errSres.ForEach(p => sbuilder.Append($"DATA_ID:{p.DATA_ID},IS_OK:{p.IS_OK},ERROR_MSG:{p.ERROR_MSG}"));
                                // The message lists every id passed in, not just this wave's
                                // orders.
                                LogEx.LogInfo($"波次单[{waveid}],出库订单[{string.Join(",", shippingOrderIds)}]取消部分分配失败结果[{sbuilder.ToString()}]");
                            }
                            //判断是否还存在未分配订单，如果有，取消其他订单分配
                            var notAllocatedOrders = crud.GetQueryableByQuery<shipping_order>(p => tempShippingOrderIds.Contains(p.SHIPPING_ORDER_ID)
                            && p.ORDER_STATUS_SC == OrderStatus.New, false).Select(s => s.SHIPPING_ORDER_ID).ToList();
                            if (notAllocatedOrders != null && notAllocatedOrders.Any())
                            {
                                notAllocatedOrders.ForEach(p =>
                                {
                                    // Init is called with each id before CancelShippingOrder for
                                    // that same id.
                                    wpro.Init(p);
                                    wpro.CancelShippingOrder(p);
                                });
                                // Every SyncResult whose DATA_ID matches is set to failed,
                                // including duplicates. Results for other orders keep their state.
                                foreach (var sucessOrderId in notAllocatedOrders)
                                {
                                    var failRes = resList.Where(p => p.DATA_ID == sucessOrderId)?.ToList();
                                    if (failRes != null && failRes.Any())
                                    {
                                        failRes.ForEach(ga =>
                                        {
                                            ga.IS_OK = Y.No;
                                            ga.ERROR_MSG = C.R("Outbound_001085");
                                        });
                                    }
                                }
                            }
                        }
                    }

                }

            }
        }

        /// <summary>
        /// 发送订单备货成功消息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="shippingOrderIds"></param>
        private void SendOrderStockupedMessage(IWmsWorkContext unity, IEnumerable<string> shippingOrderIds)
        {
            var user = Utility.GetLoginUser();
            var sessionId = Utility.GetUserSessionID();
            var whid = CommonMethod.GetWhGid(unity);

            var crud = unity.Resolve<CrudRepositoryBase>();

            // Ids with no row in v_shipping_list produce no tuple, so they get no event entry. An
            // empty id list writes an empty batch.
            var soeDTOs = WmsAutoMapper.Mapper.Map<List<v_shipping_list>, List<ShippingOrderEditDTO>>(
                crud.GetByIDs<v_shipping_list>(x => x.SHIPPING_ORDER_ID, shippingOrderIds.ToList(), false)
            );

            // Each tuple pairs the serialized order with its SHIPPING_ORDER_ID, so every order in
            // the batch has its own entry.
            var kvps = soeDTOs.Select(x => new Tuple<string, string>(JsonConvert.JsonSerializer(x, false), x.SHIPPING_ORDER_ID)).ToList();

            MessageTool.SaveEventLogs("WMS", "出库单备货", kvps, user, sessionId, null, null, whid, CommonMethod.GetWh(unity), null);
        }


        /// <summary>
        /// 发送订单备货成功消息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="shippingOrderId"></param>
        private void SendOrderStockupedMessage(IWmsWorkContext unity, string shippingOrderId)
        {
            // This is a single-id form of the batch stock-up log and writes the same event name.
            SendOrderStockupedMessage(unity, new List<string>() { shippingOrderId });
        }

        /// <summary>
        /// 发送订单批量分配成功消息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="shippingOrderIds"></param>
        private void SendOrderAllocatedMessage(IWmsWorkContext unity, IEnumerable<string> shippingOrderIds)
        {
            var user = Utility.GetLoginUser();
            var sessionId = Utility.GetUserSessionID();
            var whid = CommonMethod.GetWhGid(unity);

            var crud = unity.Resolve<CrudRepositoryBase>();

            // The batch allocation log shares its event name with the single-order overload below,
            // so both paths record the same event type.
            var soeDTOs = crud.GetByQuery<v_shipping_list>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID), true, true).ToList().Map<List<v_shipping_list>, List<ShippingOrderEditDTO>>();

            var kvps = soeDTOs.Select(x => new Tuple<string, string>(JsonConvert.JsonSerializer(x, false), x.SHIPPING_ORDER_ID)).ToList();

            MessageTool.SaveEventLogs("WMS", "出库单分配", kvps, user, sessionId, null, null, whid, CommonMethod.GetWh(unity), null);
        }

        /// <summary>
        /// 发送订单分配成功消息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="shippingOrderId"></param>
        public void SendOrderAllocatedMessage(IWmsWorkContext unity, string shippingOrderId)
        {
            var user = Utility.GetLoginUser();
            var sessionId = Utility.GetUserSessionID();
            var whid = CommonMethod.GetWhGid(unity);

            var crud = unity.Resolve<CrudRepositoryBase>();
            // This reads one row from v_shipping_list, while the cancel log below reads
            // shipping_order. The two payloads are therefore built from different sources.
            var dto = crud.Get<v_shipping_list>(x => shippingOrderId == x.SHIPPING_ORDER_ID, true).Map<v_shipping_list, ShippingOrderEditDTO>();

            MessageTool.SaveEventLog("WMS", "出库单分配", JsonConvert.JsonSerializer(dto, false), user, sessionId, null, null, whid, shippingOrderId, CommonMethod.GetWh(unity));
        }

        /// <summary>
        /// 发送订单明细分配成功消息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="whid"></param>
        /// <param name="shippingOrderId"></param>
        /// <param name="lineId"></param>
        public void SendOrderDetailAllocatedMessage(IWmsWorkContext unity, string whid, string shippingOrderId, string lineId)
        {
            var user = UserContext.GetLoginUser();
            var sessionId = UserContext.GetUserSessionID();
            var gid = CommonMethod.GetWhGid(unity);
            // The warehouse gid travels inside the JSON payload, and the positional slots passed
            // here are null. The title goes through C.R, unlike the literal titles of the
            // order-level events.
            MessageTool.SaveEventLog("WMS", C.R("WMS订单分配"), JsonConvert.JsonSerializer(new { ShippingOrderId = shippingOrderId, LineId = lineId, Wh_Gid = gid }, false), user, sessionId, null, null, null
                , null, CommonMethod.GetWh(unity));
        }

        /// <summary>
        /// 发送取消分配消息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="shippingOrderId"></param>
        public void SendCancelOrderAllocateMessage(IWmsWorkContext unity, string shippingOrderId)
        {
            var user = UserContext.GetLoginUser();
            var sessionId = UserContext.GetUserSessionID();
            var whid = CommonMethod.GetWhGid(unity);

            var crud = unity.Resolve<CrudRepositoryBase>();
            var dto = crud.Get<shipping_order>(x => shippingOrderId == x.SHIPPING_ORDER_ID, true).Map<shipping_order, ShippingOrderEditDTO>();
            MessageTool.SaveEventLog("WMS", "出库单取消分配", JsonConvert.JsonSerializer(dto, false), user, sessionId, null, null, whid, shippingOrderId, CommonMethod.GetWh(unity));
        }

        /// <summary>
        /// 发送订单取消明细分配消息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="whid"></param>
        /// <param name="shippingOrderId"></param>
        /// <param name="pickId"></param>
        public void SendCancelOrderDetailAllocateMessage(IWmsWorkContext unity, string whid, string shippingOrderId, string pickId)
        {
            var user = UserContext.GetLoginUser();
            var sessionId = UserContext.GetUserSessionID();
            var gid = CommonMethod.GetWhGid(unity);
            // This writes a begin event rather than a completed one. The payload holds the pick id
            // and the warehouse gid.
            MessageTool.SaveBeginEventLog("WMS", C.R("WMS订单取消分配"), JsonConvert.JsonSerializer(new
            {
                ShippingOrderId = shippingOrderId,
                PickId = pickId,
                Wh_Gid = gid
            }, false), user, sessionId, whModel: CommonMethod.GetWh(unity));
        }

        /// <summary>
        /// 发送事件消息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="shippingOrderId"></param>
        /// <param name="pickIds"></param>
        /// <param name="title"></param>
        public void SendBeginEventLog(IWmsWorkContext unity, string shippingOrderId, string title, List<string> pickIds = null)
        {
            var user = UserContext.GetLoginUser();
            var sessionId = UserContext.GetUserSessionID();
            var gid = CommonMethod.GetWhGid(unity);

            // pickIds defaults to null, and whatever is passed is serialized as given, so callers
            // may leave it out. The title is supplied by the caller.
            MessageTool.SaveBeginEventLog("WMS", title, JsonConvert.JsonSerializer(new { ShippingOrderId = shippingOrderId, Wh_Gid = gid, PickIds = pickIds }, false), user, sessionId, whModel: CommonMethod.GetWh(unity));
        }

        /// <summary>
        /// 发送发货消息: the shipping event (StandardPostEventCode.OUT_POST_SHIPPING) of each given
        /// order whose id is listed, one event per order, like SendOrderAllocatedMessage.
        /// </summary>
        public void ShippingSendMessage(List<shipping_order> orders, List<string> shippingOrderIds, WHConfigQueryDTO wh, DTO_LOGIN_USER_INFO user, string userssid)
        {
            SendOrderEventLogs(UnityTool.GetUnityContainer(ref wh), StandardPostEventCode.OUT_POST_SHIPPING, orders.Where(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID)).ToList(), user, userssid);
        }

        /// <summary>
        /// 发送拣货消息: the pick event (StandardPostEventCode.OUT_POST_PICK) of each given order whose
        /// id is listed.
        /// </summary>
        public void ShippingPickSendMessage(List<shipping_order> orders, List<string> shippingOrderIds, WHConfigQueryDTO wh, DTO_LOGIN_USER_INFO user, string userssid)
        {
            SendOrderEventLogs(UnityTool.GetUnityContainer(ref wh), StandardPostEventCode.OUT_POST_PICK, orders.Where(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID)).ToList(), user, userssid);
        }

        /// <summary>
        /// 发送取消拣货消息: the cancel-pick event (StandardPostEventCode.OUT_POST_CANCEL_PICK) of each
        /// listed order.
        /// </summary>
        public void ShippingCancelPickSendMessage(List<string> shippingOrderIds, WHConfigQueryDTO wh, DTO_LOGIN_USER_INFO user, string userssid)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);
            SendOrderEventLogs(unity, StandardPostEventCode.OUT_POST_CANCEL_PICK, unity.Resolve<CrudRepositoryBase>().GetByQuery<shipping_order>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID), true, true), user, userssid);
        }

        /// <summary>
        /// 发送取消发货消息: the cancel-shipping event (StandardPostEventCode.OUT_POST_CANCEL_SHIPPING)
        /// of each listed order.
        /// </summary>
        public void ShippingCancelSendMessage(List<string> shippingOrderIds, WHConfigQueryDTO wh, DTO_LOGIN_USER_INFO user, string userssid)
        {
            ShippingCancelSendMessage(shippingOrderIds, UnityTool.GetUnityContainer(ref wh), user, userssid);
        }

        /// <summary>
        /// 发送取消发货消息 in the given work context (a background scope).
        /// </summary>
        public void ShippingCancelSendMessage(List<string> shippingOrderIds, IWmsWorkContext unity, DTO_LOGIN_USER_INFO user, string userssid)
        {
            SendOrderEventLogs(unity, StandardPostEventCode.OUT_POST_CANCEL_SHIPPING, unity.Resolve<CrudRepositoryBase>().GetByQuery<shipping_order>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID), true, true), user, userssid);
        }

        /// <summary>
        /// One event per order (the order as ShippingOrderEditDTO, its id as bill id) under the
        /// event's description, in one batch.
        /// </summary>
        private void SendOrderEventLogs(IWmsWorkContext unity, StandardPostEventCode code, List<shipping_order> orders, DTO_LOGIN_USER_INFO user, string userssid)
        {
            if (orders == null || orders.Count == 0)
            {
                return;
            }
            var kvps = orders.Map<List<shipping_order>, List<ShippingOrderEditDTO>>().Select(x => new Tuple<string, string>(JsonConvert.JsonSerializer(x, false), x.SHIPPING_ORDER_ID)).ToList();
            MessageTool.SaveEventLogs("WMS", code.GetDescription(), kvps, user, userssid, null, null, CommonMethod.GetWhGid(unity), CommonMethod.GetWh(unity), null);
        }

        /// <summary>
        /// 更新业务日志: records the order line as it stands after an automatic allocation attempt
        /// in the business log under its business id (order-line), for the user to look up, as
        /// CommonMethod.LogBusiness does for its lists; run in a background task with the captured
        /// user and session.
        /// </summary>
        public void UpdateBusinessLog(shipping_order_detail item, string businessId, DTO_LOGIN_USER_INFO user, string userssid, WHConfigQueryDTO wh)
        {
            CommonMethod.SetLogicalLoginUser(user, userssid);
            LogEx.LogBusinessByID(businessId, JsonConvert.JsonSerializer(new { item.SHIPPING_ORDER_ID, item.LINE_ID, item.SKU_ID, item.ORDER_QTY, item.ALLOCATED_QTY, item.ORDER_STATUS_SC, WH_ID = wh?.WH_ID }, false));
        }

        /// <summary>
        /// 操作记录日志: an operation record of the given type for each id, saved at once, as
        /// WaveStockupService.OperationLog writes it; isToRequest writes it through the request's
        /// work context instead of the service's own. A logging failure never fails the caller.
        /// </summary>
        private void OperationLog(List<string> ids, string type, string operationType, bool isToRequest = false)
        {
            try
            {
                var unity = isToRequest ? UnityTool.GetUnityContainer() : this.Unity;
                var service = unity.Resolve<IShippingOperationService>();
                service.AddOperationInfoNew(ids, string.Empty, "Outbound_000488", string.Empty, type, operationType, CommonMethod.GetWhGid(unity));
                service.InsertOperation();
                service.Save();
            }
            catch (Exception ex)
            {
                LogEx.LogDebug(ex.Message);
            }
        }

        /// <summary>
        /// 拣货获取运单号: each listed order that has no waybill number yet gets one of its carrier
        /// (shipping_trade_partner.CARRIER_ID) for the pick step (wayBillGenTime "30"), as
        /// OutboundFunction does at allocation ("20"); saved at once.
        /// </summary>
        public void PickBuildWayBillNO(List<string> shippingOrderIds, WHConfigQueryDTO wh)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);
            var crud = unity.Resolve<CrudRepositoryBase>();
            var outboundCommon = unity.Resolve<Outbound.OutboundCommonMethod>();
            foreach (var order in crud.GetByQuery<shipping_order>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID)))
            {
                var partner = crud.GetByID<shipping_trade_partner>(order.SHIPPING_ORDER_ID);
                if (!string.IsNullOrEmpty(order.WAYBILL_NO) || partner == null || string.IsNullOrEmpty(partner.CARRIER_ID))
                {
                    continue;
                }
                var waybillNo = outboundCommon.BuildWayBillNO(partner.CARRIER_ID, 1, "30", order, wh, unity).FirstOrDefault();
                if (!string.IsNullOrEmpty(waybillNo))
                {
                    order.WAYBILL_NO = waybillNo;
                    AutoFillModelData(order);
                    crud.Update(order);
                }
            }
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
        }

        /// <summary>
        /// 设置跟方案绑定的预套规则: for an order in a wave whose template is found, the template's
        /// pre-allocation rule (PRE_ALLOCATE_RULE_ID, into AssignAllocateRuleId) and rotation rule
        /// (ROTATION_RULE, into rotationRuleId), which the caller then hands to OutboundFunction; an
        /// order outside a wave leaves both as they are.
        /// </summary>
        private void SetWaveTemplateRule(IWmsWorkContext unity, string shippingOrderId)
        {
            var crud = unity.Resolve<CrudRepositoryBase>();
            var order = crud.GetByID<shipping_order>(shippingOrderId);
            if (order == null || string.IsNullOrEmpty(order.WAVE_ID))
            {
                return;
            }
            var waveModel = crud.GetByID<wave>(order.WAVE_ID);
            var template = waveModel == null || string.IsNullOrEmpty(waveModel.WAVE_TEMPLATE_ID) ? null : crud.GetByID<wave_template>(waveModel.WAVE_TEMPLATE_ID);
            if (template == null)
            {
                return;
            }
            AssignAllocateRuleId = string.IsNullOrEmpty(template.PRE_ALLOCATE_RULE_ID) ? null : template.PRE_ALLOCATE_RULE_ID;
            rotationRuleId = template.ROTATION_RULE;
        }

        /// <summary>
        /// 自动指派备货任务: the stock-up lines are assigned to users by the task licences
        /// (IUserLisenseService.AutoAssignOrderStockupTask, tasks of every warehouse counted) and
        /// each order's location convergence is recomputed from the assignment, as the stock-up
        /// steps of this class do; the caller commits.
        /// </summary>
        public void AutoAssignOrderStockupTask(List<shipping_stockup_detail> stockupDetails, List<shipping_order> orders, IWmsWorkContext unity)
        {
            var userLisenseService = unity.Resolve<IUserLisenseService>();
            userLisenseService.IsIncludeAllWarehouseTask = true;
            userLisenseService.AutoAssignOrderStockupTask(stockupDetails.ToAssignTaskRuleVO(unity));
            foreach (var order in orders)
            {
                order.LOC_CONVERGE = userLisenseService.GenerateLocConvergeByAutoAssign(order);
                AutoFillModelData(order);
            }
        }

        /// <summary>
        /// 明细取消分配 by pick ids: the picks are grouped by their order and each order's picks go
        /// through DetailCancelAllocate(orderId, pickIds, wh) in the work context's warehouse.
        /// </summary>
        public List<SyncResult> DetailCancelAllocate(List<string> pickIds, IWmsWorkContext unity)
        {
            var result = new List<SyncResult>();
            var wh = CommonMethod.GetWh(unity);
            foreach (var order in unity.Resolve<CrudRepositoryBase>().GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID), true, true).GroupBy(p => p.SHIPPING_ORDER_ID))
            {
                result.AddRange(DetailCancelAllocate(order.Key, string.Join(",", order.Select(p => p.PICK_ID)), wh));
            }
            return result;
        }

        /// <summary>
        /// 明细取消发运 by pick ids: the picks are grouped by their order and each order's picks go
        /// through DetailCancelShipping(orderId, null, pickIds, null, wh) in the work context's
        /// warehouse.
        /// </summary>
        public List<SyncResult> DetailCancelShipping(List<string> pickIds, IWmsWorkContext unity)
        {
            var result = new List<SyncResult>();
            var wh = CommonMethod.GetWh(unity);
            foreach (var order in unity.Resolve<CrudRepositoryBase>().GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID), true, true).GroupBy(p => p.SHIPPING_ORDER_ID))
            {
                result.AddRange(DetailCancelShipping(order.Key, null, string.Join(",", order.Select(p => p.PICK_ID)), null, wh));
            }
            return result;
        }

        /// <summary>
        /// 明细拣货确认 by pick ids: the picks are grouped by their order and each order's picks go
        /// through DetailAutoPick(orderId, pickIds, wh: wh) in the work context's warehouse; its message
        /// (empty = success) becomes the order's result.
        /// </summary>
        public List<SyncResult> DetailAutoPick(List<string> pickIds, IWmsWorkContext unity)
        {
            var result = new List<SyncResult>();
            var wh = CommonMethod.GetWh(unity);
            foreach (var order in unity.Resolve<CrudRepositoryBase>().GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID), true, true).GroupBy(p => p.SHIPPING_ORDER_ID))
            {
                var msg = DetailAutoPick(order.Key, string.Join(",", order.Select(p => p.PICK_ID)), wh: wh);
                result.Add(new SyncResult { DATA_ID = order.Key, IS_OK = string.IsNullOrEmpty(msg) ? "Y" : "N", ERROR_MSG = msg });
            }
            return result;
        }

        /// <summary>
        /// 明细取消拣货 by pick ids: per order through DetailCancelPick(orderId, pickIds, wh) in the work
        /// context's warehouse; its message (empty = success) becomes the order's result.
        /// </summary>
        public List<SyncResult> DetailCancelPick(List<string> pickIds, IWmsWorkContext unity)
        {
            var result = new List<SyncResult>();
            var wh = CommonMethod.GetWh(unity);
            foreach (var order in unity.Resolve<CrudRepositoryBase>().GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID), true, true).GroupBy(p => p.SHIPPING_ORDER_ID))
            {
                var msg = DetailCancelPick(order.Key, string.Join(",", order.Select(p => p.PICK_ID)), wh);
                result.Add(new SyncResult { DATA_ID = order.Key, IS_OK = string.IsNullOrEmpty(msg) ? "Y" : "N", ERROR_MSG = msg });
            }
            return result;
        }

        /// <summary>
        /// 明细取消拣货 of the given pick lines (by their PICK_ID).
        /// </summary>
        public List<SyncResult> DetailCancelPick(List<shipping_pick_detail> picks, IWmsWorkContext unity)
        {
            return DetailCancelPick(picks.Select(p => p.PICK_ID).Distinct().ToList(), unity);
        }

        /// <summary>
        /// The work of one SKU group of shipped lines (a List&lt;shipping_detail_history&gt;) when
        /// shipping is cancelled: a serial-controlled SKU is reversed by SaveSerialCancelShipping,
        /// any other by SaveCancelShipping, the choice made when the groups are built
        /// (GetIsSerialSku); under the current user.
        /// </summary>
        private List<SyncResult> SaveCancelShippingCallBack(IWmsWorkContext unity, int index, object group, WHConfigQueryDTO wh)
        {
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            return GetIsSerialSku(unity, (List<shipping_detail_history>)group).Any()
                ? SaveSerialCancelShipping(group, user, userssid, wh)
                : SaveCancelShipping(group, user, userssid, wh);
        }

        /// <summary>
        /// 删除订单明细 in the session's warehouse, saved at once (as the delete of the batch save
        /// does); returns the messages of the lines that could not be deleted.
        /// </summary>
        public string DeleteShippingOrderDetail(List<object[]> keyValues)
        {
            var unity = UnityTool.GetUnityContainer();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var message = DeleteShippingOrderDetail(keyValues, unity, unitOfWork);
            unitOfWork.Commit();
            return message;
        }
    }
}
