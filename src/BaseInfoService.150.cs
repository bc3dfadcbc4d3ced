/*
 * Picks and ships outbound shipping orders and dispatches grouped voice-pick records.
 * PickByInvUniqueKey holds a "Pick" lock while it loads inventory by a unique key, checks it, and
 * filters the order's open detail lines. It then splits the quantity across those lines and caches
 * the related order data. Next, under a nested "Allocate" lock, it runs the allocation processor
 * and then the pick processor, which share that cache and one options object; a single
 * unit-of-work commit comes at the end. The Shipping overloads pass order ids to the outbound
 * service, and one of them turns failed results into a BusinessException.
 */
#region using
using Dapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Adapter;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.Common.FileHelper;
using Quantum.FrameWorkCore.Common.ImportFromExcel;
using Quantum.FrameWorkCore.Common.Page;
using Quantum.FrameWorkCore.ConvertValue;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Search;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.SmsGPRS;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.Contract;
using SCM.Contract.TMS7.DTO;
using SCM.Contract.TMS7.IService;
using SCM.Contract.WebWork;
using SCM.RoleManage.Contract.Client;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.KeyedQuery;
using SCM.WMS7.DTO.Operation;
using SCM.WMS7.DTO.Operation.Db;
using SCM.WMS7.DTO.Operation.Module;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.Sorting;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Saved;
using SCM.WMS7.DTO.Shipping;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository.DbAccess;
using SCM.WMS7.Repository.IDbAccess;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Mobile.Param;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.ConvertHelper;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using M3.Shipping.Register;
using SCM.WMS7.DTO.MonthlyStatement;
using SCM.WMS7.DTO.ExpressLabelingTask.RpaControlApi.Model;
using SCM.WMS7.DTO.ExpressLabelingTask.DHLGM2;
using System.Security.Cryptography;
using SCM.WMS7.SendEmail;
using Quantum.Framework.Core.Cache;
using Quantum.Framework.Core;
using SCM.WMS7.Service.Common.Processor.LocalExecute;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Wave.WaveIntf;
 using SCM.WMS7.Service.Common.Cache;
using MySql.Data.MySqlClient;
using SCM.Contract.Configration.IService;
using SCM.Contract.Cloud.DTO;
using SCM.Contract.Cloud.DTO.Send;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Resource.SqlParse.Infra;
using M3.Shipping.Register.Model;
using SCM.WMS7.DTO.Shipping.Module.Model.SearchModel;
using M3.Shipping.DTO;
using Quantum.Framework.WebApp;
using static SCM.WMS7.Service.Common.CommonMethod;
using SCM.WMS7.Service.Common.HttpHelper;
using NodaTime;
using Quantum.FrameWorkCore.Common.Export;
using SCM.WMS7.DTO.Response.Operation;
using SCM.WMS7.Service.Common.Processor.IntervalOperation.UnitTask;
using SCM.WMS7.RabbitMq;
using SCM.WMS7.Service.Common.Queues;
using NPinyin;
using SCM.WMS7.Service.Common.Locking;
using SCM.WMS7.DTO.Api.WMS_Settle;
using SCM.WMS7.Service.Tools.Mq;
using SCM.WMS7.Service.Background.OrderProcessor;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Common.CustomExceptions;
using SCM.WMS7.Service.Common.EvenIT;
using SCM.WMS7.Repository.WmsProcedure;
using StackExchange.Redis;
using SCM.WMS7.Service.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Operation.RawFac;
using SCM.WMS7.Resource;
using SCM.WMS7.Service.Common.StandardProcess;
using SCM.WMS7.DTO.Other.ExecuteTime;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;




#region Ignore Rule
#pragma warning disable CS0168
#pragma warning disable CS0219
#pragma warning disable CS1998
#pragma warning disable CS0162
#endregion
#endregion

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础服务信息
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Allocation and picking are staged through one unit of work whose commit is held back
        /// until both processors finish, so the two steps land together. If anything throws before
        /// the end, the final commit is never reached.
        /// </summary>
        [Obsolete("一期结束后，禁止使用")]
        public void PickByInvUniqueKey(string shippingOrderId, decimal qty,
            string field, string uniqueKey, bool isCheckUnique = false)
        {
            // This is a start timestamp, not a stopwatch. Every later log line reports the total
            // milliseconds since entry, not the time of its own step.
            var globalStopwatch = DateTime.Now;
            //操作api接口，开启事务控制
            var wrap = unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
            // This is paired with ResetCommit and Commit at the end of the locked block. Commits
            // are held back until both processors have run.
            wrap.ProhibitCommit();
            var OrderNumber = shippingOrderId;
            var LockRule = QuantumLockManagerProxy.LockCondition.RetryOneTimes;
            string? Barcode = uniqueKey;
            decimal? SKUCheckQty = null;

            // The lock is keyed by operation "Pick", the order number and the barcode, with a
            // retry-one-time rule. The using block releases it on return or on exception.
            using (var qLock = QuantumLockManagerProxy.GetQuantumLockManager("Pick", OrderNumber, SKUCheckQty, LockRule, null, null, Barcode))
            {
                // The warehouse id and the 5000 expiry are set before Lock() is called.
                qLock.SetWhId(GetWhGid(unity));
                qLock.SetExpireTime(5000);
                qLock.Lock();
                //持有锁完成，开始处理业务
                unity.Resolve<IInvService>();
                //根据 uniqueKey 查找库存
                var lst = GetInventoryByUniqueKey(shippingOrderId, field, uniqueKey, isCheckUnique);
                Quantum.FrameWorkCore.Log.LogEx.LogInfo($"PickByInvUniqueKey-GetInventoryByUniqueKey,耗时：{(DateTime.Now - globalStopwatch).TotalMilliseconds}ms");

                #region 验证参数 数量验证
                // The matched inventory must be fully available in total. For example, rows with
                // INV_QTY 10/AVAILABLE_QTY 10 and INV_QTY 5/AVAILABLE_QTY 3 sum to 15 against 13,
                // so this throws. An empty list sums to 0 on both sides and passes here.
                if (lst.Sum(n => n.AVAILABLE_QTY) != lst.Sum(n => n.INV_QTY))
                {
                    throw new BusinessException(C.R("WebApiService_000021"));
                }
                #endregion

                #region 验证参数 数量验证
                var skus = lst.Select(n => n.SKU_ID).Distinct().ToList();
                // The unique key must resolve to exactly one SKU. An empty inventory list gives a
                // count of 0 and also throws, with an empty SKU list in the message.
                if (skus.Count != 1)
                {
                    throw new BusinessException(C.R(field) + "," + uniqueKey + "，存在不同货品，" + string.Join(",", skus));
                }
                var sku = skus.First();
                #endregion

                #region 查找出需要拣选的明细
                var details = GetShippingDetails(shippingOrderId, sku);
                var orderStatusLimit = new List<int> { 10, 15, 25, 55 };
                //剔除超分配数量的和分配数量的不需要拣选
                details = details.Where(n =>
                {
                    // A line is kept only if its status is in the list and it still has unfilled
                    // quantity. For example, ORDER_QTY 10 with ALLOCATED 3, PICKED 2 and SHIPPED 4
                    // totals 9 < 10, so it is kept; with SHIPPED 5 it totals 10, so it is dropped.
                    if (orderStatusLimit.Contains(n.ORDER_STATUS_SC))
                    {
                        var o1 = n.ORDER_QTY;
                        var o2 = n.ALLOCATED_QTY + n.PICKED_QTY;
                        var o3 = n.SHIPPED_QTY;
                        var oo = o2 + o3;
                        return o1 > oo;
                    }
                    return false;
                }).ToList();

                // If no open line for this SKU remains on the order, the exception names both the
                // order and the SKU.
                if (!details.Any())
                {
                    throw new BusinessException(string.Format(C.R("WebApiService_100004"),
                        shippingOrderId, sku));
                }
                #endregion

                //做个内部的数量分配
                var pickDetails = GeneralProcessData(lst, details, qty);
                var pickInfo = BuildPickInfo(shippingOrderId, pickDetails);
                // Only these line ids are used to filter the detail rows loaded into the shared
                // cache below.
                var lineIds = pickInfo.Select(n => n.ORDER_LINE_ID).Distinct().ToList();
                var allocationProc = unity.Resolve<AllocationProcessor>();
                var pickProc = unity.Resolve<PickProcessor>();
                var cacheShpData = unity.Resolve<CacheShippingOrderRelatedData>();
                // The cache is filled for this one order, with detail rows restricted to the lines
                // being picked. It is then registered, and both processors read from it.
                cacheShpData.Fill(new List<string> { shippingOrderId },
                    new List<Model.Models.shipping_order>(),
                    new List<Model.Models.shipping_process>(),
                    new List<Model.Models.shipping_process_list>(),
                    new List<Model.Models.shipping_order_detail>(),
                    detailFilter: n => lineIds.Contains(n.LINE_ID)
                    );
                //填充完毕后，注册，开始写如缓存
                cacheShpData.Register(shippingOrderId);
                Quantum.FrameWorkCore.Log.LogEx.LogInfo($"PickByInvUniqueKey-CheckOrderDetailAttribute,耗时：{(DateTime.Now - globalStopwatch).TotalMilliseconds}ms");

                // This second lock is keyed by order and SKU and is taken while the Pick lock is
                // still held. Both locks use the same retry rule, the same expiry and the same
                // warehouse id.
                using (var allocLock = QuantumLockManagerProxy.GetQuantumLockManager("Allocate", shippingOrderId, null, LockRule, sku, null, null))
                {
                    allocLock.SetExpireTime(5000);
                    allocLock.SetWhId(GetWhGid(unity));
                    allocLock.Lock();
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo($"PickByInvUniqueKey-构建,耗时：{(DateTime.Now - globalStopwatch).TotalMilliseconds}ms");

                    // One options instance is shared by both processors, so they run with
                    // identical reload, update and stock-up settings.
                    var allocOption = new ShippingOrderOptions()
                    {
                        IsNotReloadDetail = true,
                        ProhibitUpdateOrder = false,
                        IsAutoCalcHasStockup = true
                    };
                    allocationProc.SkipStep = DTO.Enum.OrderOptionStep.Pick;
                    // Auto-commit is turned off so the processor's changes stay inside the outer
                    // unit of work until the Commit below.
                    allocationProc.DisabledAutoCommit();
                    allocationProc.SetRelatedData(cacheShpData);
                    allocationProc.SetOptions(allocOption);
                    //新的无锁化单行更新
                    allocationProc.IsUsedNewUpdateOrder = true;

                    pickProc.DisabledAutoCommit();
                    pickProc.SetRelatedData(cacheShpData);
                    pickProc.SetOptions(allocOption);
                    pickProc.SkipStep = DTO.Enum.OrderOptionStep.Pick;
                    // Unlike the allocation processor, the pick processor is also told to process
                    // regardless of status.
                    pickProc.SetIsProcessIgnoreStatus(true);
                    //新的无锁化单行更新
                    pickProc.IsUsedNewUpdateOrder = true;

                    allocationProc.SetProcessData(pickInfo);
                    // Allocation must run first, because its PickDetails output is the input to
                    // the pick processor.
                    allocationProc.Exceute(shippingOrderId);
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo($"PickByInvUniqueKey-allocationProc.ManualExceute,耗时：{(DateTime.Now - globalStopwatch).TotalMilliseconds}ms");

                    //拣货锁定
                    pickProc.SetProcessData(allocationProc.PickDetails);
                    pickProc.Exceute(shippingOrderId);
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo($"PickByInvUniqueKey-pickProc.ManualExceute,耗时：{(DateTime.Now - globalStopwatch).TotalMilliseconds}ms");

                    // The commit hold set at entry is lifted first, then everything from both
                    // processors is committed in one step.
                    wrap.ResetCommit();
                    wrap.Commit();
                    return;
                }

            }

        }

        /// <summary>
        /// 出库发运
        /// </summary>
        /// <param name="shippingorderids"></param>
        public void Shipping(string shippingorderids, WHConfigQueryDTO wh, string externalids = "")
        {
            // An empty message means success; any text here ends in a BusinessException.
            string a_MsgStr = String.Empty;

            #region [2021-07-06][出库平台化开发搭建&优化需求(按批拣:确认拣货-生成拣货最小单元标识,按单拣：送给销售或销售送达-生成拣货最小单元标识)]

            // The warehouse DTO is passed by ref, and the returned context is used only for the
            // external-id lookup.
            IWmsWorkContext Unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            var ShippingResult = new List<SCM.WMS7.DTO.Other.SyncResult>();

            // External ids are used only when no order ids are given. The resolved ids are
            // comma-joined; if none resolve, the empty string goes on to shipping unchanged.
            if (String.IsNullOrEmpty(shippingorderids) && !String.IsNullOrEmpty(externalids))
            {
                var sgis = _outboundInfoService.GetIdByExtID(Unity, externalids).ToArray();
                if (sgis.Length > 0)
                    shippingorderids = String.Join(",", sgis);
            }

            ShippingResult = _outboundInfoService.Shipping(shippingorderids, wh, "SHIPPING_ORDER");

            // With mixed results, the message is the prefix plus the first failure's error, e.g.
            // [Y, N "x"] gives prefix + "x". If every result failed, only the first result's error
            // is used, e.g. [N "a", N "b"] gives "a". With no failures, nothing is thrown.
            if (ShippingResult.Count > 0 && ShippingResult.FirstOrDefault(s => s.IS_OK == "N") != null)
            {
                if (ShippingResult.Count > 0 && ShippingResult.FirstOrDefault(s => s.IS_OK == "Y") != null)
                {
                    a_MsgStr = C.R("WebApiService_000024") +
                        ShippingResult.FirstOrDefault(s => s.IS_OK == "N").ERROR_MSG; // 错误信息
                }
                else if (ShippingResult.Count > 0)
                {
                    a_MsgStr = ShippingResult[0].ERROR_MSG;
                }
            }

            if (!string.IsNullOrEmpty(a_MsgStr))
            {
                throw new BusinessException(a_MsgStr);
            }
            #endregion
        }
        

        /// <summary>
        /// 送达 - 手持移动端没有使用这个，已弃用
        /// </summary>
        /// <param name="shippingOrderIdList">发货单号</param>
        /// <param name="wh">仓库基本信息</param>
        /// <returns></returns>
        public List<SyncResult> Shipping(string shippingOrderIdList, WHConfigQueryDTO wh)
        {
            //1. 生成拣货包号
            //2. 发运
            #region [2021-11-11][出库平台化开发搭建&优化需求(按批拣:确认拣货-生成拣货最小单元标识,按单拣：送给销售或销售送达-生成拣货最小单元标识)]

            var result = _outboundInfoService.Shipping(shippingOrderIdList, null, "SHIPPING_ORDER");

            // This overload passes a null warehouse and returns the results as they are, without
            // turning failures into an exception.
            return result;
            #endregion

        }

        #region - 拣货播种 -

        /// <summary>
        /// Records are dispatched by Status, and an unknown status throws. A "Done" group returns
        /// at once, so groups after it are not processed. The method returns null unless a "Done"
        /// group is reached.
        /// </summary>
        private List<string> DoPick(List<PickByVoiceDTO> data, string code)
        {
            // GroupBy keeps keys in the order they first appear in data, which decides which
            // groups are handled before any "Done" group.
            var flg = data.GroupBy(p => p.Status);
            try
            {
                foreach (var item in flg)
                {
                    var f = item.Key;
                    var items = item.ToList();
                    switch (f)
                    {
                        case "Done":
                            return DoPickDone(items, code);
                        case "Deficit":
                            DoPickDeficit(items, code);
                            break;
                        case "Mark":
                            DoPickMark(items, code);
                            break;
                        case "Abolish":
                            DoPickAbolish(items, code);
                            break;
                        default:
                            throw new BusinessException(String.Format(C.R("WebApiService_000339"), code));
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return null;
        }
        #endregion
    }
}
