/*
 * Runs wave templates over outbound shipping orders. Templates run one after another in
 * WAVE_PRIORITY order, and each goes through the same steps: check the template, gather eligible
 * orders, optionally allocate stock, release orders left short, assign waybills if asked, build
 * the wave, then run the follow-up steps. Each step writes HTML-formatted messages into its own
 * list. These lists sit in a numbered dictionary that is saved with a wave_log row when the
 * template finishes. All templates add to one SyncResult list, and an exception in one template
 * becomes a failure entry while the loop goes on. A separate helper copies each order's WAVE_ID
 * onto its pick detail rows that have none.
 */
using SCM.TMS7.Service.Tools;
using AutoMapper;
using Dapper;
using FluentFTP.Helpers;
using MySqlConnector.Core;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Common.Configration.Solution;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonMethod;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Configuration.Entity;
using Quantum.FrameWorkCore.Configuration.EntityFramework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Infrastructure;
using Quantum.FrameWorkCore.Localization;
using Quantum.FrameWorkCore.PagingTools;
using Quantum.FrameWorkCore.Security;
using Quantum.FrameWorkCore.TempKeyManager;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WorkContext;
using Quantum.StandardLib.Data;
using Quantum.StandardLib.Extensions;
using Quantum.StandardLib.Extensions.CollectionExtension;
using Quantum.StandardLib.Extensions.ComponentModelExtension;
using Quantum.StandardLib.Extensions.DataExteions;
using Quantum.StandardLib.Extensions.TypeExtensions;
using SCM.Contract.Cloud;
using SCM.Contract.Common;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WebWork.Models;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Common.QueryDTO;
using SCM.WMS7.DTO.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryDTO;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.IBatisNetExtensions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ExtensionCollections;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound.ApplicationService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.BLL;
using SCM.WMS7.Service.Outbound.DB;
using SCM.WMS7.Service.Outbound.FunctionLib;
using SCM.WMS7.Service.Outbound.OutboundServices;
using SCM.WMS7.Service.Outbound.ServicesPriority;
using SCM.WMS7.Service.Outbound.UDF;
using SCM.WMS7.Service.Strategy;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.TraceLogModule;
using SCM.WMS7.Service.VAS.VasImpl;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.ServiceModel;
using System.Timers;
using System.Xml.Serialization;
using System.Xml.Xsl;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库单信息服务实现类
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Runs each listed wave template in WAVE_PRIORITY order and returns one list of results
        /// for all of them. An id list that matches no template gives a single failure result.
        /// </summary>
        /// <summary>
        /// The orders' picks that carry no wave take their order's WAVE_ID, by which a wave's picks are found.
        /// </summary>
        private void StampWaveOnPicks(IWmsWorkContext unity, List<string> orderIds)
        {
            // A null or empty id list returns at once, so nothing is queried and nothing is
            // committed.
            if (orderIds == null || orderIds.Count == 0)
            {
                return;
            }
            var repo = unity.Resolve<CrudRepositoryBase>();
            // Only orders that already carry a WAVE_ID are loaded, keyed by order id, so orders
            // without a wave never touch their picks.
            var orderWaves = repo.GetQueryableByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.WAVE_ID != null)
                .Select(n => new { n.SHIPPING_ORDER_ID, n.WAVE_ID }).ToList().ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.WAVE_ID);
            // If none of the orders has a wave, the method returns before the pick query and the
            // commit.
            if (orderWaves.Count == 0)
            {
                return;
            }
            var waveOrderIds = orderWaves.Keys.ToList();
            // Only picks whose WAVE_ID is still null are changed, so a pick that already belongs
            // to a wave keeps it. Each pick is looked up in the dictionary by its order id. That
            // lookup always succeeds, because the query was limited to the dictionary's keys.
            foreach (var pick in repo.GetByQuery<shipping_pick_detail>(n => waveOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.WAVE_ID == null))
            {
                pick.WAVE_ID = orderWaves[pick.SHIPPING_ORDER_ID];
                repo.Update(pick);
            }
            // The updates are staged through the repository and saved together by this single
            // commit after the loop.
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
        }

        /// <summary>
        /// The ids come as one comma-separated string. The optional wh selects the warehouse
        /// container, and shippingorderids, when given, is passed to order gathering to narrow
        /// which orders are considered.
        /// </summary>
        private List<SyncResult> InternalExecWave(string wavetemplateids, WHConfigQueryDTO wh = null, List<string> shippingorderids = null)
        {
            UserContext.GetLoginUser();

            // Empty entries are dropped, so "a,,b," yields the two ids "a" and "b".
            List<string> listKey = wavetemplateids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            List<SyncResult> syncResults = new List<SyncResult>();

            
            // wh is passed by ref, so this call may assign it. Later calls in this method see
            // whatever value it leaves.
            var unity = UnityTool.GetUnityContainer(ref wh);
            // The login user and session id are read once here. They are then captured by the
            // event-log tasks queued further down, so those tasks do not read the session
            // themselves.
            var loginUser = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            CacheManager.GetCache();

            // When no warehouse is found in the session, the wave log below gets an empty WH_ID.
            var currentWarehouse = CommonHelper.GetWarehouseFromSession();

            // The setting is read once for all templates. A VALUE of "Y" switches the allocation
            // step below to forced allocation.
            var settingModel = CacheMethod.GetSetting("SYS-10182", null, unity);


            var iBaseService = unity.Resolve<CrudRepository<wave_template>>();
            var iOutboundInfoService = unity.Resolve<CrudRepository<shipping_order>>();
            // Templates are sorted by WAVE_PRIORITY ascending, so a lower value runs first. Ids
            // that match no template are silently skipped.
            var waveTemplateModels = iBaseService.GetByQuery(q => listKey.Contains(q.WAVE_TEMPLATE_ID), true).OrderBy(o => o.WAVE_PRIORITY).ToList();
            // When no listed id matches a template, a single failure is returned. Its DATA_ID is
            // the whole raw id string, since there is no template id to report.
            if (waveTemplateModels == null || waveTemplateModels.Count == 0)
            {
                syncResults.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = wavetemplateids,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000283")                 
                });
                return syncResults;
            }
            // The container is fetched again after the template query. With wh it is rebuilt for
            // that warehouse, otherwise the default container is used.
            if (wh != null)
            {
                unity = UnityTool.GetUnityContainer(ref wh);
            }
            else
            {
                unity = UnityTool.GetUnityContainer();
            }

            // One service instance is shared by all templates. Init must be called with each
            // template before its checks run.
            WaveTemplateService waveService = new WaveTemplateService(unity);
            foreach (var wavetemplateModel in waveTemplateModels)
            {
                unity.Resolve<OutboundCommonMethod>();
                var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var outboundFunction = unity.Resolve<OutboundFunction>();
                #region 定义全局变量


                // TRANSACTION_ID is an 18-digit timestamp followed by two digits from
                // Random.Next(0, 99), which gives 0 to 98 padded to two places, so 7 becomes "07".
                // WAVE_IDENTITY is the same timestamp format without that suffix.
                var logentity = new wave_log
                {
                    TRANSACTION_ID = DateTime.Now.ToString("yyyyMMddHHmmssffff") + new Random().Next(0, 99).ToString().PadLeft(2, '0'),
                    WH_ID = currentWarehouse != null ? currentWarehouse.WH_GID : string.Empty,
                    WAVE_IDENTITY = DateTime.Now.ToString("yyyyMMddHHmmssffff"),
                    WAVE_EXECUTE_DATE = DateTime.Now,
                    WAVE_TEMPLATE_ID = wavetemplateModel.WAVE_TEMPLATE_ID
                };

                #endregion

                // listMsg holds the messages of the current step. logdic keeps one list per step
                // under a rising number.
                List<string> listMsg = new List<string>();
                int logcount = 0;
                // Each step adds its list to logdic and then gets a new list rather than clearing
                // the old one. Clearing would wipe entries already stored, because logdic holds
                // the list references.
                Dictionary<int, List<string>> logdic = new Dictionary<int, List<string>>();

                // Any exception from here on is caught per template. The catch records a failure
                // and lets the loop go on to the next template.
                try
                {
                     CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000230"), true, wavetemplateModel.WAVE_TEMPLATE_ID);
                     logdic.Add(logcount, listMsg);
                     logcount++;
                    #region 检测是否可以执行

                    // Init has to come before the active check, because the check works on the
                    // template given to Init.
                    waveService.Init(wavetemplateModel);
                    //1. 检测模板是否可用
                    waveService.CheckWaveTemplateIsActive();
                    logentity.WAVE_TEMPLATE_NAME = wavetemplateModel.WAVE_TEMPLATE_NAME;
                    listMsg = new List<string>();
                    CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000231"), true);
                    // The B2B/B2C flag from the service options is set on the shared function
                    // object before orders are gathered.
                    outboundFunction.SetIsB2BExecWave(this.GetOptions().IsB2BOrB2CExec);//B2B执行

                    #endregion
                    //5 支持执行非标记波
                    outboundFunction.CheckNonStandardWaveTemplateType(wavetemplateModel, this.GetOptions().IsStandardWaveTemplateExec);//强制波次为标记波后才能生成订单

                    #region 构建波次订单

                    List<WaveRenturn> listWave = new List<WaveRenturn>();
                    // The call fills listWave with the candidate orders through ref. The returned
                    // wave is then passed to the waybill, build, result-update and carton steps.
                    var wave = outboundFunction.GetUpdateOrderWaveActionID(wavetemplateModel, listMsg, ref listWave, wh, shippingorderids);
                    // When no order qualifies, a failure is recorded and continue moves on to the
                    // next template. This skips SaveWaveLog and the business log below, so that
                    // template leaves no wave_log row.
                    if (listWave.Count == 0)
                    {
                        syncResults.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = wavetemplateModel.WAVE_TEMPLATE_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("OutboundInfoService_000232")/*要执行的波次无可用出库单，中止执行！*/                           
                        });
                        continue;
                    }
                    CommonMethod.InsertLog(listMsg,
                        C.R("OutboundInfoService_000233")+":"+"<b style='color:red'>{0}</b>",
                        false,listWave.Count.ToString());
                    CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000234")/*当前可用出库单构建运行成功*/, true);

                    logdic.Add(logcount, listMsg);
                    logcount++;
                    // The wave log records how many orders were found before any allocation
                    // filtering.
                    logentity.WAVE_QUERY_ORDER_COUNT = listWave.Count;
                    #endregion

                    listMsg = new List<string>();
                    CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000235"), true, wavetemplateModel.IS_WAVE_AFTER_ALLOCATE);

                    logdic.Add(logcount, listMsg);
                    logcount++;


                    #region 分配出库单
                    List<SyncResult> allocateResultFail = new List<SyncResult>();//分配失败集合
                    // Allocation runs inside wave creation only when the template does not
                    // allocate after the wave and has no WAVE_STOCKUP_MODE. Otherwise the whole
                    // block, including the release of short orders, is skipped.
                    if (!wavetemplateModel.IS_WAVE_AFTER_ALLOCATE.Equals("Y") && string.IsNullOrEmpty(wavetemplateModel.WAVE_STOCKUP_MODE))
                    {
                        //根据波次模版执行规则设定，执行订单分配
                        //需要事后分配的生成出库单就分配了
                        List<WaveShippingDetail> waveShippingDetails = new List<WaveShippingDetail>();
                        listMsg = new List<string>();
                        // A template-level allocation rule or zone is applied before allocating.
                        // The details returned here are handed back to WaveRecoveryAllocateRule
                        // after allocation, so the two calls work as a pair.
                        if (!string.IsNullOrEmpty(wavetemplateModel.ALLOCATED_RULE_ID) || !string.IsNullOrEmpty(wavetemplateModel.ALLOCATED_ZONE_ID))
                        {
                            waveShippingDetails = outboundFunction.WaveAllocateUpdateCheck(wavetemplateModel, listWave, listMsg, wh);
                        }

                        List<string> orderidList = listWave.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        // After allocation, orders still in these statuses are the ones not fully
                        // allocated. In forced mode only New counts, so no order is treated as
                        // part-allocated.
                        int[] status = { OrderStatus.New, OrderStatus.PartAllocated };
                        //强制分配设定
                        //强制波次：在拣货作业控制设定中可以勾选强制分配选项，开启强制分配后，
                        //生成波次，会强制分配库存，如果库存不足则会自动从各订单中，按订单创建时间最晚，按订单数量最小去除，占用标记为强制占用，其他订单优先分足库存
                        if (settingModel != null && settingModel.VALUE == "Y")
                        {
                            //强制分配
                            status = new[] { OrderStatus.New };
                            // In forced mode the allocation list shrinks to the orders still in
                            // New status when this query runs.
                            List<shipping_order> allocatedOrderList =
                                iOutboundInfoService.GetByQuery(q => orderidList.Contains(q.SHIPPING_ORDER_ID)
                                && q.ORDER_STATUS_SC == OrderStatus.New, true, true)
                            .ToList();

                            orderidList = allocatedOrderList?.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        }

                        logdic.Add(logcount, listMsg);
                        logcount++;

                        listMsg = new List<string>();
                        // AutoAllocate takes the ids as one comma-joined string.
                        var allocateOrderIds = string.Join(",", orderidList.ToArray());
                        CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000236"), true);

                        List<SyncResult> allocatedResult = new List<SyncResult>();

                        //集群环境单线程执行订单分配
                        if (CacheSysSetting.IsOrderQueueProcessingSwitchOn(OrderQueueProcessingFunction.WaveCreateOrderAllocation, unity))
                        {
                            //集群环境单线程执行订单分配
                            var service = unity.Resolve<AllocationAppService>();
                            foreach (var outOrderId in orderidList)
                            {
                                allocatedResult.AddRange(service.AutoAllocateAsPossible(outOrderId));
                            }
                        }
                        else
                        {
                            //分配库存
                            allocatedResult = AutoAllocate(allocateOrderIds, wh, isWave: true);
                        }

                        //分配失败的
                        allocateResultFail = allocatedResult.Where(w => w.IS_OK == "N").ToList();
                        if (allocateResultFail.Count > 0)
                        {
                            // If every result failed, one message lists the failed ids and the
                            // first error. For example, 10 results with 3 failures would log 7
                            // succeeded and 3 failed, then the distinct failed ids and the first
                            // failure's message.
                            if (allocateResultFail.Count == allocatedResult.Count)
                            {
                                CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000237")+",<b style ='color:red'>{0},{1}</b>", true,
                                    string.Join(",", allocateResultFail.Select(s => s.DATA_ID).Distinct().ToArray()), allocateResultFail.FirstOrDefault().ERROR_MSG);
                            }
                            else
                            {
                                CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000238")+":<b style = 'color:red'>{0}</b>,"+C.R("OutboundInfoService_000376")+":<b style = 'color:red'>{1}</b>,"+C.R("OutboundInfoService_000377")+",<b style = 'color:red'>{2},{3}</b>", true,
                                 (allocatedResult.Count - allocateResultFail.Count).ToString(), allocateResultFail.Count.ToString(), string.Join(",", allocateResultFail.Select(s => s.DATA_ID).Distinct().ToArray()), allocateResultFail.FirstOrDefault().ERROR_MSG);
                            }

                        }
                        else
                        {
                            CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000239"), true);
                        }

                        logdic.Add(logcount, listMsg);
                        logcount++;

                        //从此以外，开始不支持多线程，commitCount 参数暂写为 ""，不启用事务
                        listMsg = new List<string>();
                        // The container is fetched again in the same way. The repositories
                        // resolved before the loop are not re-resolved here.
                        if (wh != null)
                        {
                            unity = UnityTool.GetUnityContainer(ref wh);
                        }
                        else
                        {
                            unity = UnityTool.GetUnityContainer();
                        }

                        //清除没有库存的订单
                        CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000240"), true);


                        // Orders are reloaded after allocation. Those still in the status set are
                        // the ones that did not get full stock, and only they go on to the release
                        // step.
                        var shippingOrderAfterAllocateList = iOutboundInfoService.GetByQuery(q => orderidList.Contains(q.SHIPPING_ORDER_ID)
                        && status.Contains(q.ORDER_STATUS_SC), true, true).ToList();

                        var shippingOrderIdList = shippingOrderAfterAllocateList.Select(n => n.SHIPPING_ORDER_ID).ToList();


                        // Part-allocated orders are singled out because they hold some stock.
                        // Example: A is still New, B is part-allocated and C is fully allocated;
                        // then the release list is A and B, and the cancel list is B.
                        var cancelorderidList = shippingOrderAfterAllocateList.Where(n => n.ORDER_STATUS_SC == OrderStatus.PartAllocated)?.Select(s => s.SHIPPING_ORDER_ID).ToList();
                        string cancelids = string.Join(",", cancelorderidList.ToArray());
                        if (!string.IsNullOrEmpty(cancelids))
                        {
                            CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000241")+":[<b style = 'color:red'>{0}</b>]", false, cancelids);

                            //取消的时候如果是补货模板生成的订单需要把订单信息传回补货系统服务
                            if (!string.IsNullOrWhiteSpace(wavetemplateModel.IS_REPLENISHMENT) && wavetemplateModel.IS_REPLENISHMENT == "Y" && !string.IsNullOrWhiteSpace(wavetemplateModel.REPLENISHMENT_TEMPLATE_ID))
                            {
                                CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000242"), true);
                                CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000243")+":[<b style = 'color:red'>{0}</b>]", false, cancelids);
                                //如果为补货出库订单无法生成出库单那么需要把没有生成出库单的订单取消掉
                                ScopedTask.Run(taskUnity =>
                                {
                                    MessageTool.SaveEventLog("WMS", 
                                        C.R("OutboundInfoService_000244"),
                                        Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new string[]{wavetemplateModel.WH_ID,wavetemplateModel.REPLENISHMENT_TEMPLATE_ID, cancelids,
                                    wavetemplateModel.WAVE_TEMPLATE_ID}, false), loginUser, userssid);

                                });
                            }
                            else
                            {
                                CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000245")+"", true);
                            }
                        }

                        else
                        {
                            CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000246"), true);
                        }
                        logdic.Add(logcount, listMsg);
                        logcount++;
                        listMsg = new List<string>();
                        if (!string.IsNullOrEmpty(cancelids))
                        {
                            // With IS_ORDER_ALLOCATED set to "Y", part-allocated orders have their
                            // allocation cancelled and stay in the release list. In the example, A
                            // and B are released and B's stock is freed.
                            if (wavetemplateModel.IS_ORDER_ALLOCATED.Equals("Y"))
                            {
                                //部分分配的订单也需要取消分配，否则库存分配不足，还是有未分配的库存
                                CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000247"), false);
                                ShippingOrderOptions option = new ShippingOrderOptions();
                                option.IsSearchShippingProcessList = true;
                                // The option asks the cancel call to also search the shipping
                                // process list.
                                List<SyncResult> cancelResult = CancelAllocate(cancelids,
                                    wh,
                                    null, option);
                                List<SyncResult> cancelresultFail = cancelResult.Where(w => w.IS_OK == "N").ToList();
                                if (cancelresultFail.Count > 0)
                                {
                                    if (cancelresultFail.Count == cancelResult.Count)
                                    {
                                        CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000248") + ",<b style = 'color:red'>{0}，{1}</b>", false, string.Join(",", cancelresultFail.Select(s => s.DATA_ID).Distinct().ToArray()), cancelresultFail.FirstOrDefault().ERROR_MSG);
                                    }
                                    else
                                    {
                                        CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000249")+":<b style = 'color:red'>{0}</b>,"+ C.R("OutboundInfoService_000376")+":<b style = 'color:red'>{1}</b>,"+ C.R("OutboundInfoService_000377")+",<b style = 'color:red'>{2}，{3}</b>", false, (cancelResult.Count - cancelresultFail.Count).ToString(), cancelresultFail.Count.ToString(), string.Join(",", cancelresultFail.Select(s => s.DATA_ID).Distinct().ToArray()), cancelresultFail.FirstOrDefault().ERROR_MSG);
                                    }

                                    //转波次状态的订单集合
                                    var cancelresultFailIds = cancelresultFail.Select(n => n.DATA_ID).ToList();
                                    //去除取消失败的订单
                                    shippingOrderIdList.RemoveAll(n => cancelresultFailIds.Contains(n));
                                }
                                else
                                {
                                    CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000250"), false);
                                }

                                CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000253"), true, cancelids);
                            }
                            else
                            {
                                //未设置事前分配的波次模板 生成的订单质检被取消掉了但是订单状态部分分配
                                CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000251"), false);
                                // Without that flag, part-allocated orders are kept out of the
                                // release list and keep their stock. In the example, only A is
                                // released.
                                shippingOrderIdList = shippingOrderIdList.Where(n => !cancelorderidList.Contains(n)).ToList();
                            }
                        }
                        logdic.Add(logcount, listMsg);
                        logcount++;

                        listMsg = new List<string>();
                        #endregion

                        #region 订单数据关联波次

                        // The orders that are still short are passed to WaveUpdateActionID with an
                        // empty action id. The same call is used later for waybill failures and
                        // for orders returned by UpdateWaveExecRes.
                        if (shippingOrderIdList.Count > 0)
                        {
                            //生成的订单和波次初始化行数据关联
                            outboundFunction.WaveUpdateActionID(shippingOrderIdList, "",
                                null, wh);
                        }
                        logdic.Add(logcount, listMsg);
                        logcount++;

                        listMsg = new List<string>();
                        // This restores what WaveAllocateUpdateCheck changed, using the same rule
                        // and zone conditions.
                        if (!string.IsNullOrEmpty(wavetemplateModel.ALLOCATED_RULE_ID) || !string.IsNullOrEmpty(wavetemplateModel.ALLOCATED_ZONE_ID))
                        {
                            outboundFunction.WaveRecoveryAllocateRule(waveShippingDetails, wh,
                                !string.IsNullOrEmpty(wavetemplateModel.ALLOCATED_RULE_ID),
                                !string.IsNullOrEmpty(wavetemplateModel.ALLOCATED_ZONE_ID));
                        }

                        #endregion
                    }
                    logdic.Add(logcount, listMsg);
                    logcount++;
                    listMsg = new List<string>();

                    #region 运行波次快递自动分配面单

                    // The message logs the IS_ALLOCATE_WAYBILL value before the check. Equals is
                    // case-sensitive, so only "Y" runs waybill allocation.
                    CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000254"), true, wavetemplateModel.IS_ALLOCATE_WAYBILL);
                    if (wavetemplateModel.IS_ALLOCATE_WAYBILL.Equals("Y"))
                    {
                        logdic.Add(logcount, listMsg);
                        logcount++;
                        listMsg = new List<string>();
                        CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000255"), true);
                        List<SyncResult> allocateWayBillResult = outboundFunction.AllocateWayBill(wave, wh);
                        // A single result with an empty DATA_ID is treated as an overall message
                        // rather than a per-order result, and its ERROR_MSG is logged as it is.
                        if (allocateWayBillResult.Count == 1 && allocateWayBillResult.FirstOrDefault().DATA_ID == "")
                        {
                            CommonMethod.InsertLog(listMsg, allocateWayBillResult.FirstOrDefault().ERROR_MSG, true);
                        }
                        else
                        {
                            List<SyncResult> wayBillAllocateResultFail = allocateWayBillResult.Where(w => w.IS_OK == "N").ToList();
                            if (wayBillAllocateResultFail.Count > 0)
                            {
                                if (wayBillAllocateResultFail.Count == allocateWayBillResult.Count)
                                {
                                    CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000256")+",<b style = 'color:red'>{0}，{1}</b>", true, string.Join(",", wayBillAllocateResultFail.Select(s => s.DATA_ID).Distinct().ToArray()), wayBillAllocateResultFail.FirstOrDefault().ERROR_MSG);
                                }
                                else
                                {
                                    CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000257") + ":<b style = 'color:red'>{0}</b>," + C.R("OutboundInfoService_000376") + ":<b style = 'color:red'>{1}</b>," + C.R("OutboundInfoService_000377") + ",<b style = 'color:red'>{2}，{3}</b>", true, (allocateWayBillResult.Count - wayBillAllocateResultFail.Count).ToString(), wayBillAllocateResultFail.Count.ToString(), string.Join(",", wayBillAllocateResultFail.Select(s => s.DATA_ID).Distinct().ToArray()), wayBillAllocateResultFail.FirstOrDefault().ERROR_MSG);
                                }
                                // Orders that failed to get a waybill are passed to
                                // WaveUpdateActionID with an empty action id, in the same way as
                                // orders short of stock.
                                outboundFunction.WaveUpdateActionID(wayBillAllocateResultFail.Select(s => s.DATA_ID).ToList(), "",
                                    null, wh);
                            }
                            else
                            {
                                CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000020") + "", true);
                            }
                        }
                    }
                    logdic.Add(logcount, listMsg);
                    logcount++;
                    #endregion

                    #region 运行波次

                    listMsg = new List<string>();

                    // An empty step list is stored here, so this number has no messages.
                    logdic.Add(logcount, listMsg);
                    logcount++;

                    listMsg = new List<string>();
                    CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000258"), true);
                    // ExecWaveBuild sets createOrderCount through ref. The wave log keeps that
                    // value as the number of generated orders.
                    decimal createOrderCount = 0;

                    var x = outboundFunction.ExecWaveBuild(wavetemplateModel, wave, listWave, ref createOrderCount, listMsg, logentity, wh).ToList();
                    // Every build result, success or failure, goes straight into the method's
                    // return list.
                    syncResults.AddRange(x);
                    if (x.Count > 0)
                    {
                        List<SyncResult> successList = x.Where(w => w.IS_OK == "Y").ToList();
                        ////波次按照集货位分拣
                        if (successList.Count > 0 && NeedAssignLocConvergeAtCreateWave(wavetemplateModel))
                        {
                            ScopedTask.Run(taskUnity =>
                            {
                                MessageTool.SaveEventLog("WMS", 
                                    "WMS波次单指派集货位",
                                    Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(
                                        new string[]
                                        {wavetemplateModel.WH_ID,string.Join(",",successList.Select(n=>n.DATA_ID).ToList()),wavetemplateModel.WAVE_TEMPLATE_ID}, false), 
                                        loginUser, userssid);
                            });
                        }

                        // When pick tasks are generated automatically, one event-log entry is
                        // queued per successful result, carrying the warehouse id and that
                        // result's DATA_ID.
                        if (successList.Count > 0 && IsAutoGenerateWavePickTask(wavetemplateModel))
                        {
                            foreach (var successItem in successList)
                            {
                                ScopedTask.Run(taskUnity =>
                                {
                                    MessageTool.SaveEventLog("WMS", 
                                        "生成波次拣货任务",
                                        Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(
                                            new string[]{wavetemplateModel.WH_ID,successItem.DATA_ID}, false),
                                            loginUser, userssid, null, null, wavetemplateModel.WH_ID, successItem.DATA_ID);
                                });
                            }
                        }

                        // The summary shows total, successes, failures and the first failure's
                        // message, or an empty string if there is none. For example, 5 results
                        // with 4 successes log 5, 4, 1.
                        var isok = x.FirstOrDefault(f => f.IS_OK == "N");
                        CommonMethod.InsertLog(listMsg,
                            string.Format(C.R("OutboundInfoService_000260")+":<b style = 'color:red'>{0}</b>,"+ C.R("OutboundInfoService_000378") + ":<b style = 'color:red'>{1}</b>,"+ C.R("OutboundInfoService_000376")+":<b style = 'color:red'>{2}</b>,"+ C.R("OutboundInfoService_000377")+":<b style = 'color:red'>{3}</b>", x.Count.ToString(), successList.Count.ToString(), (x.Count - successList.Count).ToString(), isok == null ? "" : isok.ERROR_MSG), true);
                        logdic.Add(logcount, listMsg);
                        logcount++;
                    }
                    logentity.WAVE_GEN_ORDER_COUNT = createOrderCount;

                    listMsg = new List<string>();
                    CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000261"), true);
                    // successordids starts empty, and only UpdateWaveExecRes can add to it here.
                    // So the cancel and release block below runs only if that call fills the list.
                    var successordids = new List<string>();
                    var successordidList = x.Where(w => w.IS_OK == "Y").Select(s => s.DATA_ID).ToList();
                    // The returned flag decides whether the work is committed and a success result
                    // is added for the template.
                    var recoveryRuleMark = outboundFunction.UpdateWaveExecRes(wave, successordids, wh, successordidList);
                    // Allocation failures are passed on here. When the allocation block was
                    // skipped, this list is empty.
                    UpdateWaveTemplateExeOrderErrorMsg(allocateResultFail, unity, unitofWork);

                    if (successordids.Count > 0)
                    {
                        // For templates that do not allocate after the wave, the orders returned
                        // by UpdateWaveExecRes first have their allocation cancelled, and are then
                        // released with an empty action id.
                        if (!wavetemplateModel.IS_WAVE_AFTER_ALLOCATE.Equals("Y"))
                        {
                            CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000262"), false);
                            string shippingOrderIds = string.Join(",", successordids.ToArray());
                            List<SyncResult> cancelResult = CancelAllocate(shippingOrderIds, wh);
                            List<SyncResult> cancelresultFail = cancelResult.Where(w => w.IS_OK == "N").ToList();
                            if (cancelresultFail.Count > 0)
                            {
                                if (cancelresultFail.Count == cancelResult.Count)
                                {
                                    CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000248"), false, string.Join(",", cancelresultFail.Select(s => s.DATA_ID).Distinct().ToArray()), cancelresultFail.FirstOrDefault().ERROR_MSG);
                                }
                                else
                                {
                                    CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000249"), false, (cancelResult.Count - cancelresultFail.Count).ToString(), cancelresultFail.Count.ToString(), string.Join(",", cancelresultFail.Select(s => s.DATA_ID).Distinct().ToArray()), cancelresultFail.FirstOrDefault().ERROR_MSG);
                                }
                            }
                            else
                            {
                                CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000250"), false);
                            }
                        }

                        outboundFunction.WaveUpdateActionID(successordids, "",
                            null, wh);

                    }

                    // Everything below, including the template-level success result, runs only
                    // when UpdateWaveExecRes returned true.
                    if (recoveryRuleMark)
                    {
                        // The unit of work is committed before the success result and the
                        // per-order events are written.
                        unitofWork.Commit(true);
                        syncResults.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = wavetemplateModel.WAVE_TEMPLATE_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "Y",
                            ERROR_MSG = C.R("OutboundInfoService_000263")
                        }
                       );
                        logdic.Add(logcount, listMsg);
                        logcount++;

                        listMsg = new List<string>();
                        CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000263"), true);
                        logdic.Add(logcount, listMsg);
                        logcount++;
                        MessageTool messageTool = unity.Resolve<MessageTool>();
                        var userSessionId = wh.WH_GID;
                        // One UDF post event named "CreateWave" is saved per successful DATA_ID.
                        // Each event carries that id and the warehouse GID.
                        successordidList.ForEach(
                            outOrderId =>
                            {
                                messageTool.SaveUdfPostEventLog("波次单生成",
                                 (outOrderId as string, userSessionId), outOrderId, "CreateWave");
                            });
                        // The event rows are committed before the asynchronous send starts, so the
                        // sending task can read them from storage.
                        unity.Resolve<UnitOfWorkWrap<scmwmsContext>>().Commit();
                        new TaskContextWithWh(unity).RunAsync(taskUnity => { taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity); });
                    }

                    #endregion
                    // Carton advice runs when IS_ADVISE_CARTON is "Y" after trimming spaces. Its
                    // result is committed right after the recommendation.
                    if (!string.IsNullOrEmpty(wavetemplateModel.IS_ADVISE_CARTON) && wavetemplateModel.IS_ADVISE_CARTON.Trim() == "Y")
                    {
                        listMsg = new List<string>();
                        CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000264"), true);
                        outboundFunction.RecommendedCarton(wave, wh);//推荐装箱
                        unitofWork.Commit(true);

                        logdic.Add(logcount, listMsg);
                        logcount++;
                        listMsg = new List<string>();
                        CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000265"), true);
                        logdic.Add(logcount, listMsg);
                        logcount++;
                    }

                    // The next UDF flow runs in a child container that is disposed when the block
                    // ends. It receives only the successful DATA_IDs.
                    using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                    {
                        var childWarehosue = scope.WorkContext as IWmsWorkContext;
                        DoUdfNextFlow(childWarehosue, successordidList);
                    }
                }
                catch (Exception ex)
                {
                    // A new list is started so the error message forms its own step in the
                    // business log. The failure result carries the template id and the exception
                    // message.
                    listMsg = new List<string>();
                    syncResults.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = wavetemplateModel.WAVE_TEMPLATE_ID,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("OutboundInfoService_000266") + ex.Message
                    });
                    CommonMethod.InsertLog(listMsg, C.R("OutboundInfoService_000267"), true, ex.Message);
                    logdic.Add(logcount, listMsg);
                    logcount++;
                }

                // The wave log is saved for every template that reaches this point, whether it
                // succeeded or failed.
                SaveWaveLog(logentity, wh);

                // The business log is written on a background task. logentity and logdic are
                // declared inside the loop, so each task sees only its own template's data.
                MultiTaskFactory.RunTask(() =>
                {
                     CommonMethod.LogBusiness2(logentity.TRANSACTION_ID, logdic, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                });
            }

            // The list holds template-level entries, build results and allocation failures that
            // were not caught. Its order follows template priority.
            return syncResults;

        }

    }
}
