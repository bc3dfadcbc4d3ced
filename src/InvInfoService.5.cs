/*
 * Checks replenishment-template edit settings and generates replenishment tasks from templates, as
 * part of a partial inventory service class. ExecReplenishment turns a comma-separated id list
 * into active templates ordered by priority. It sets two warehouse locks and raises a shared
 * processing counter, then works through the templates in turn. For each one it gets preview rows,
 * either computed by PreViewReplenishment or passed in by the caller, and hands them to one of two
 * generators. Per-template errors become failed SyncResult entries instead of propagating, and the
 * run log is saved with its business log written on a background task.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using AutoMapper;
using FluentFTP;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Nest;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.StandardLib.Extension;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp;
using SCM.Contract.Common;
using SCM.Contract.Cloud;
using SCM.Contract.Cloud.AllPointService;
using SCM.Contract.Cloud.AutoAPI;
using SCM.Contract.Cloud.NodeAPI;
using SCM.Contract.Cloud.NodeAPI.ReturnObj;
using SCM.Contract.Cloud.WuLianAPI;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Log.IService;
using SCM.Contract.Mobile;
using SCM.Contract.Mobile.IService;
using SCM.Contract.RoleManage;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.TMS7;
using SCM.Contract.TMS7.IService;
using SCM.Contract.WebApi;
using SCM.Contract.WebApi.IService;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.Lib;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Log.ReplenishmentTemplate;
using SCM.WMS7.Service.SynHandler;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Trans;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Transactions;
using SCM.WMS7.Service.Inv.ReplenishmentTemplate;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 检查数据复合规则
        /// </summary>
        /// <param name="repDto">表格数据</param>
        /// <param name="order">服务端数据</param>
        private void CheckEditSetting(ReplenishmentTemplateEditDTO repDto, replenishment_template? order, CrudRepositoryBase repo)
        {
            // An empty setting means no edit options were chosen, so there is no rule to enforce.
            if (string.IsNullOrEmpty(repDto.REPLENISHMENT_EDIT_SETTING))
            {
                return;
            }
            //若配置可编辑货品，不可编辑其他属性
            if (repDto.REPLENISHMENT_EDIT_SETTING.Contains(ReplenishmentEditSetting.Product.OrdinalCode()) && repDto.REPLENISHMENT_EDIT_SETTING.Contains(","))
            {
                // Reached only when the Product code appears as a substring and a comma is
                // present, meaning several options were chosen. Product may be paired with
                // FulfillmentUoM and nothing else, so "Product,FulfillmentUoM" gives two parts and
                // continues.
                var strs = repDto.REPLENISHMENT_EDIT_SETTING.Split(',');
                if (strs.Length > 2)
                {
                    // Three or more options, such as Product plus FulfillmentUoM plus any other,
                    // break the two-option limit.
                    throw new BusinessException(string.Format(C.R("{0}选择{1}时,只能包含{2}选项"),
                        C.R("REPLENISHMENT_EDIT_SETTING"), ReplenishmentEditSetting.Product.GetDescription(), ReplenishmentEditSetting.FulfillmentUoM.GetDescription()));
                }
                else if (strs.First(n => n != ReplenishmentEditSetting.Product.OrdinalCode()) != ReplenishmentEditSetting.FulfillmentUoM.OrdinalCode())
                {
                    // Exactly two options were chosen, but the one that is not Product is not
                    // FulfillmentUoM, for example Product paired with any third option.
                    throw new BusinessException(string.Format(C.R("{0}选择{1}时,只能包含{2}选项"),
                        C.R("REPLENISHMENT_EDIT_SETTING"), ReplenishmentEditSetting.Product.GetDescription(), ReplenishmentEditSetting.FulfillmentUoM.GetDescription()));
                }

                // A null order is a new template, which has no tasks yet, so only the option
                // checks above apply.
                if (order != null)
                {
                    if (!string.IsNullOrEmpty(order.REPLENISHMENT_EDIT_SETTING)
                        && order.REPLENISHMENT_EDIT_SETTING.Contains(ReplenishmentEditSetting.Product.OrdinalCode())
                        && order.REPLENISHMENT_EDIT_SETTING.Contains(ReplenishmentEditSetting.FulfillmentUoM.OrdinalCode()))
                    {
                        // The stored template already holds Product with FulfillmentUoM, so
                        // keeping that pair needs no check against open tasks.
                        return;
                    }

                    // Statuses are compared as enum names because REPLENISHMENT_STATUS_SC holds
                    // strings; any other status counts as an open task.
                    string[] completedStatus = new[] { ReplenishmentStatus.Conmplete.ToString(), ReplenishmentStatus.Closed.ToString() };
                    // Moving a template to the Product-with-FulfillmentUoM setting is refused
                    // while any of its replenishment tasks is neither complete nor closed.
                    if (repo.GetQueryableByQuery<replenishment>(n => !completedStatus.Contains(n.REPLENISHMENT_STATUS_SC) && n.REPLENISHMENT_TEMPLATE_ID == order.REPLENISHMENT_TEMPLATE_ID).Any())
                    {
                        throw new BusinessException(string.Format(C.R("{0}选择{1}并要包含{2}时,请先确认或关闭该模板对应的补货任务"),
                                                       C.R("REPLENISHMENT_EDIT_SETTING"), ReplenishmentEditSetting.Product.GetDescription(), ReplenishmentEditSetting.FulfillmentUoM.GetDescription()));
                    }
                }
            }
        }

        #region 补货任务生成

        /// <summary>
        /// 执行补货
        /// </summary>
        /// <param name="reptemplateids">补货模板Id集合</param>
        /// <returns></returns>
        public List<SyncResult> ExecReplenishment(string reptemplateids, List<string>? orderIds = null, WHConfigQueryDTO wh = null, List<ReplenishmentPreViewDTO>? previewReplenishMentList = null, IWmsWorkContext? unity = null)
        {
            var user = UserContext.GetLoginUser();
            var sessionid = UserContext.GetUserSessionID();
            var cache = CacheManager.GetCache();
            // The warehouse may be missing from the session; the log's WH_ID is then an empty
            // string.
            DTO_WMS_WAREHOUSE_INFO? ware = CommonHelper.GetWarehouseFromSession();
            // Empty entries are dropped, so "A,,B," yields the two ids A and B.
            var templistkey = reptemplateids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            List<SyncResult> rds = new List<SyncResult>();
            SearchParameters para = new SearchParameters();
            if (unity == null)
            {
                // With no work context from the caller, one is resolved from wh, which is passed
                // by ref and may be filled in by the call.
                unity = UnityTool.GetUnityContainer(ref wh);
            }
            var repo = unity.Resolve<CrudRepository<replenishment_template>>();
            var uof = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var comfun = unity.Resolve<CommonMethod>();
            var funcs = unity.Resolve<InvFunction>();
            var orderLog = unity.Resolve<OrderLog>();
            // Only active templates are loaded, in ascending PRIORITY order, so lower values run
            // first; ids with no active template are dropped without a result entry.
            var temps = repo.GetByQuery(q => templistkey.Contains(q.REPLENISHMENT_TEMPLATE_ID) && q.IS_ACTIVE == "Y").OrderBy(o => o.PRIORITY).ToList();
            if (temps == null || temps.Count == 0)
            {
                // Nothing matched, so the whole input id string is reported as one failure and no
                // lock or counter is touched.
                rds.Add(new SyncResult { WH_ID = "", DATA_ID = reptemplateids, DATA_LINE_ID = "", IS_OK = CommonGlobalConstant.IsFalse, ERROR_MSG = C.R("VAS_000283") });
                return rds;
            }
            // Warehouse-scoped lock named WaveStockup with a 10 expire time and the RetryOneTimes
            // condition; the lock below uses the same settings without that condition.
            using (var timerLock = QuantumLockManagerProxy.GetQuantumLockManager("WaveStockup", null, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes, null))
            {
                timerLock.SetWhId(CommonMethod.GetWhGid(unity));
                timerLock.SetExpireTime(10);
                timerLock.SetRelatedCondition(true);
                timerLock.Lock();
            }
            using (var timerLock = QuantumLockManagerProxy.GetQuantumLockManager("PickTask", null, null))
            {
                timerLock.SetWhId(CommonMethod.GetWhGid(unity));
                timerLock.SetExpireTime(10);
                timerLock.SetRelatedCondition(true);
                timerLock.Lock();
            }
            // The whole template loop runs inside this counter's block, after Increment has run
            // for the current warehouse.
            using (var cachelock = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<ReplenishmentOperationDesc>("ProcessingReplenishment"))
            {
                cachelock.SetWhId(CommonMethod.GetWhGid(unity));
                cachelock.Increment();
                foreach (var reptemplate in temps)
                {
                    // TRANSACTION_ID is a timestamp to ten-thousandths of a second plus a random
                    // two-digit suffix from 00 to 98, because Next excludes its upper bound 99.
                    // REPLENISHMENT_IDENTITY is the timestamp alone.
                    replenishment_log logentity = new replenishment_log()
                    {
                        TRANSACTION_ID = DateTime.Now.ToString("yyyyMMddHHmmssffff") + new Random().Next(0, 99).ToString().PadLeft(2, '0'),
                        WH_ID = ware != null ? ware.WH_GID : string.Empty,
                        REPLENISHMENT_IDENTITY = DateTime.Now.ToString("yyyyMMddHHmmssffff"),
                        REP_EXECUTE_DATE = DateTime.Now,
                        REPLENISHMENT_TEMPLATE_ID = reptemplate.REPLENISHMENT_TEMPLATE_ID,
                        OPERATING_STATUS = "10",
                    };
                    // Log lines are gathered per phase; each finished phase list is stored in
                    // logdic under the next logId, giving keys 0, 1, 2 and so on.
                    List<string> logdetail = new List<string>();
                    int logId = 0;
                    Dictionary<int, List<string>> logdic = new Dictionary<int, List<string>>();
                    // Change detection stays off on the shared context for this and all later
                    // iterations, and for later users of uof.
                    uof.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                    try
                    {
                        CommonMethod.InsertLog(logdetail, "开始运行补货，模板编号:{0},补货方式:{1},执行方式:{2} 。。。。。。", true,
                            reptemplate.REPLENISHMENT_TEMPLATE_ID, reptemplate.REPLENISHMENT_MODE, reptemplate.REPLENISHMENT_EXECUTE_MODE);
                        if (reptemplate == null || !reptemplate.IS_ACTIVE.Equals(CommonGlobalConstant.IsTrue))
                        {
                            // An inactive template is skipped with no result entry, and this
                            // continue also bypasses the log save after the catch.
                            continue;
                        }

                        // Manual mode throws here; the catch below turns that into a failed result
                        // for this template.
                        CheckReptemplateModel(reptemplate);
                        logentity.REPLENISHMENT_TEMPLATE_NAME = reptemplate.REPLENISHMENT_TEMPLATE_NAME;
                        CommonMethod.InsertLog(logdetail, "补货模板设置,是否删除历史任务:{0}", false, reptemplate.IS_DELETE_HISTORY_TASK);
                        CommonMethod.InsertLog(logdetail, "补货模板设置,单补默认模板:{0}", false, reptemplate.IS_ORDER_REP_DEFAULT);
                        CommonMethod.InsertLog(logdetail, "开始根据补货模板查询需要补货的货品", true);
                        // The setup lines close phase 0, and a fresh list starts for the query
                        // phase.
                        logdic.Add(logId, logdetail);
                        logId++;
                        List<ReplenishmentPreViewDTO> query = new List<ReplenishmentPreViewDTO>();
                        logdetail = new List<string>();

                        IReplenishmentTemplateExec execService = null;
                        // Only ORDER and STD modes resolve a named execution strategy; any other
                        // mode passes null to the preview and generation calls.
                        if (reptemplate.REPLENISHMENT_MODE == "ORDER"
                            || reptemplate.REPLENISHMENT_MODE == "STD")
                        {
                            execService = unity.Resolve<IReplenishmentTemplateExec>(reptemplate.REPLENISHMENT_MODE);
                        }

                        if (previewReplenishMentList == null)
                        {
                            // The preview fills logdetail with its own lines, which become the
                            // next phase.
                            query = PreViewReplenishment(para, reptemplate.REPLENISHMENT_TEMPLATE_ID, logdetail, orderIds, execService, orderLog);
                        }
                        else
                        {
                            // Caller-supplied preview rows are reused unchanged for every template
                            // in the loop.
                            query = previewReplenishMentList;
                        }
                        logdic.Add(logId, logdetail);
                        logId++;

                        if (query.Count == 0)
                        {
                            // With no rows to replenish, a failed result is recorded, the log is
                            // saved and the business log is queued here. The continue then skips
                            // the save after the catch, so the log is written once.
                            rds.Add(new SyncResult
                            {
                                WH_ID = "",
                                DATA_ID = reptemplate.REPLENISHMENT_TEMPLATE_ID,
                                DATA_LINE_ID = "",
                                IS_OK = CommonGlobalConstant.IsFalse,
                                ERROR_MSG = C.R("没有满足补货模板的数据")
                            });

                            SaveReplenishmintLog(logentity, wh);

                            MultiTaskFactory.RunTask(() =>
                            {
                                CommonMethod.LogBusiness2(logentity.TRANSACTION_ID, logdic, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                            });
                            continue;
                        }
                        CommonMethod.InsertLog(logdetail, "根据条件得到补货数据:<b style='color:red'>{0}</b>", false, query.Count.ToString());
                        // Collects the SKU ids of every preview row into one comma-joined string
                        // so the log shows which products were selected.
                        var skustring = string.Join(",", query.Select(s => s.SKU_ID).ToList().ToArray());
                        CommonMethod.InsertLog(logdetail, "根据条件得到补货货品:<b style='color:red'>{0}</b>", false, skustring);
                        CommonMethod.InsertLog(logdetail, "结束补货查询结束", true);
                        logentity.REP_QUERY_SKU_COUNT = query.Count;
                        logdetail = new List<string>();

                        CommonMethod.InsertLog(logdetail, "开始循环数据生成补货任务,补货任务标识:{0}", true, logentity.TRANSACTION_ID);
                        // STD templates use the max-limited routine only when system setting
                        // SYS-10201 is on; every other case goes to the general inventory routine.
                        if (reptemplate.REPLENISHMENT_MODE == ReplenishmentMode.STD && CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10201"))
                        {
                            //整箱补整箱才运作
                            rds = ExecSTDReplenishmentLimitRepMax(query, reptemplate, logentity.TRANSACTION_ID, logdetail, logentity, unity, uof, false, exec: execService);
                        }
                        else
                        {
                            // The generator's returned list becomes rds, and its count is logged
                            // as the number of generated orders.
                            rds = ReplenishmentDisposeInv(query, reptemplate, logentity.TRANSACTION_ID, logdetail, logentity, unity, uof, false, exec: execService, orderLog: orderLog);
                        }

                        logentity.REP_GEN_ORDER_COUNT = rds.Count;
                        CommonMethod.InsertLog(logdetail, "结束循环数据生成补货任务,补货任务标识:{0}", true, logentity.TRANSACTION_ID);
                        logdic.Add(logId, logdetail);
                        logId++;
                    }
                    catch (Exception er)
                    {
                        // A fresh list keeps the failure text apart from the phase that was in
                        // progress when the exception occurred.
                        logdetail = new List<string>();
                        rds.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = reptemplate.REPLENISHMENT_TEMPLATE_ID,
                            DATA_LINE_ID = "",
                            IS_OK = CommonGlobalConstant.IsFalse,
                            ERROR_MSG = "补货运行失败，" + er.Message,
                        });

                        // The failure log line carries both the message and the stack trace, while
                        // the result entry carries only the message.
                        CommonMethod.InsertLog(logdetail, "补货运行失败，{0}", true, er.Message + ":" + er.StackTrace);
                        LogEx.LogError("补货运行失败:", er);
                        logdic.Add(logId, logdetail);
                        logId++;
                    }
                    // Reached after success or a caught failure; the log entity is saved whichever
                    // way the try ended.
                    SaveReplenishmintLog(logentity, wh);

                    // logentity and logdic are declared inside the loop, so each queued task
                    // captures its own iteration's log.
                    MultiTaskFactory.RunTask(() =>
                    {
                        CommonMethod.LogBusiness2(logentity.TRANSACTION_ID, logdic, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                    });
                }
            }
            // Holds the results built during the run and is returned to the caller.
            return rds;
        }

        private void CheckReptemplateModel(replenishment_template reptemplate)
        {
            // Manual templates are refused, so only automatic modes are executed here.
            if (reptemplate.REPLENISHMENT_MODE == ReplenishmentMode.Manual)
            {
                throw new BusinessException(string.Format(C.R("InvInfoService_000599"), C.R("REPLENISHMENT_TEMPLATE_ID"), reptemplate.REPLENISHMENT_TEMPLATE_ID));
            }
        }

        /// <summary>
        /// 货主层面的旋转规则
        /// </summary>
        /// <returns></returns>
        public string[] GetRotationRuleSequence(IWmsWorkContext unity)
        {
            // Fallback sequence when setting SYS-10102 is missing or blank.
            string[] refValue = new[] { "2", "3", "4" };
            var cache = new CacheSysSetting(unity);
            // The setting is registered before being read from the same cache instance.
            cache.Register(null, "SYS-10102");
            var sIH_STRATEGY = cache.GetSetting("SYS-10102");
            if (sIH_STRATEGY == null || string.IsNullOrWhiteSpace(sIH_STRATEGY.VALUE))
            {
                return refValue;
            }
            else
            {
                // The value is pipe-separated with empty parts removed, so "2||3|" yields "2" and
                // "3".
                return sIH_STRATEGY.VALUE.Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        #endregion
    }
}
