/*
 * Serves calls from outside systems: it syncs owner records into chosen warehouses, and it creates
 * shipping orders, optionally running them through allocation, picking and shipping before a
 * single commit. SyncOwnerSpecifyWhId reads the tenant's active warehouse configs. It starts a
 * background task that writes those configs into each warehouse's store, then passes each owner,
 * with its matched warehouse, to BaseInfoService. CreatedOrderAndShipped turns off auto-commit on
 * the shipping order service and creates the order. It then hands the order's cached related data
 * to AllocatedAndPicked, which chains three processors so that each one consumes the previous
 * one's pick details. Commit is called only after all three have run.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.EFEx;
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using Quantum.Framework;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Edit;
using SCM.NetHelper.Foundation.Core.Entity;
using SCM.NetHelper.Foundation.Core.Interface;
using SCM.NetHelper.Foundation.Core.ExceptionHandle;
using SCM.NetHelper.Foundation.Core.Services;
using SCM.NetHelper.Foundation.Core.Aop;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other.OutBound;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Newtonsoft.Json;
using SCM.WMS7.DTO.IService;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.AopEx.AopAttributes;
using Quantum.FrameWorkCore.CommonModels;
using System.Collections.Concurrent;
using System.Data.Common;
using SCM.WMS7.Service.IService;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 扫描条码验证
    /// </summary>
    public partial class TelvovikService : BaseService, ITelvovikService
    {
        /// <summary>
        /// Container used to resolve the services, caches and processors used below.
        /// </summary>
        protected IWmsWorkContext _unity;

        protected CrudRepositoryBase _repo;


        /// <summary>
        /// Each entry of listData gets its own result. A missing owner, an empty WH_ID or an
        /// unknown warehouse adds an "N" result and moves on to the next entry instead of throwing.
        /// </summary>
        public List<SyncResult> SyncOwnerSpecifyWhId(List<object> listData)
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            try
            {
                var user = UserContext.GetLoginUser();
                string userssid = UserContext.GetUserSessionID();
                SearchParameters sp = new SearchParameters();
                // One page of up to 9999 rows, so no warehouse beyond that count is read.
                sp.PageInfo.PageSize = 9999;
                sp.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "IS_ACTIVE", Method = QueryMethod.Equal, Value = "Y" });
                sp.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "TTID", Method = QueryMethod.Equal, Value = user.TTID });
                List<SCM.RoleManage.DTO.WHConfigQueryDTO> whList = SCM.Contract.RoleManage.IService.Proxy.UserInfoServiceProxy.GetInstance().GetWHConfigData(sp);
                SCM.WMS7.Service.Common.CommonMethod.CheckExtRight(user);
                // The task captures the list, user and session id, and runs alongside the loop
                // below; the loop does not wait for it to finish.
                ScopedTask task = new ScopedTask(() =>
                {
                    //走登录
                    CopyWHINFOToWH(whList, user, userssid);
                });
                task.Start();



                //现只有物流中心通过BU同步后的WH_ID赋值仓库ID的，所以取配置里的父类仓库进行同步
                foreach (var item in listData)
                {
                    // An exception from any entry stops the loop, and the results gathered so far
                    // are not returned.
                    try
                    {
                        // Serializing and then deserializing turns whatever object arrived into a
                        // SyncOwner.
                        string value = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(item, false);
                        var syncOwnerData = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<SyncOwner>(value);
                        if (syncOwnerData.OwnerModel == null)
                        {
                            syncResults.Add(new SyncResult { IS_OK = "N", ERROR_MSG = "需要同步的货主信息不能为空" });
                            continue;
                        }
                        if (string.IsNullOrEmpty(syncOwnerData.WH_ID))
                        {
                            syncResults.Add(new SyncResult { IS_OK = "N", ERROR_MSG = $"当前要同步的货主信息对应的仓库不能为空" });
                            continue;
                        }
                        // Matches on WH_GID. A null whList also ends with w null and the "does not
                        // exist" result.
                        var w = whList?.Where(w => w.WH_GID == syncOwnerData.WH_ID).ToList()?.FirstOrDefault();
                        if (w == null)
                        {
                            syncResults.Add(new SyncResult { IS_OK = "N", ERROR_MSG = $"仓库{syncOwnerData.WH_ID}不存在", WH_ID = syncOwnerData.WH_ID });
                            continue;
                        }
                        // Each owner is sent alone, with its matched warehouse config, and the
                        // returned results are appended.
                        List<SyncResult> temp = _unity.Resolve<BaseInfoService>().SyncOwnerSpecifyWhId(new List<object> { syncOwnerData.OwnerModel }, w, user, userssid);
                        syncResults.AddRange(temp);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return syncResults;
        }

        /// <summary>
        /// 将主仓库信息赋值到对应WH
        /// </summary>
        /// <param name="whList"></param>
        private void CopyWHINFOToWH(List<SCM.RoleManage.DTO.WHConfigQueryDTO> whList, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Puts the captured login and session in place on the task's thread before any scope
            // or repository is resolved.
            SCM.WMS7.Service.Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            foreach (var w in whList)
            {
                // A child scope is built from each warehouse entry, and its repository and unit of
                // work are resolved from that scope.
                using (var scope = WMS7.Service.Tools.UnityTool.GetCreateChildContainer(w))
                {
                    var _repo = scope.Resolve<CrudRepository<wh_config>>();
                    UnitOfWork<scmwmsContext> unitOfWorks_Scmwms = scope.Resolve<UnitOfWork<scmwmsContext>>();
                    // Every warehouse's scope receives every config row. With 3 warehouses this
                    // means 9 insert-or-update calls and 3 commits.
                    foreach (var config in whList)
                    {
                        // Upsert keyed by WH_GID: a missing row is mapped from a new wh_config,
                        // and an existing row is mapped over and updated.
                        var model = _repo.GetByID(config.WH_GID);
                        if (model == null)
                        {
                            model = CommonMethod.MapData<SCM.RoleManage.DTO.WHConfigQueryDTO, wh_config>(config, new wh_config(), null, "", false, false, true, false);
                            AutoFillModelData(model);
                            _repo.Insert(model);
                        }
                        else
                        {
                            model = CommonMethod.MapData<SCM.RoleManage.DTO.WHConfigQueryDTO, wh_config>(config, model, null, "", false, false, true, false);
                            AutoFillModelData(model);
                            _repo.Update(model);
                        }
                    }
                    unitOfWorks_Scmwms.Commit(true);
                }
            }
        }

        /// <summary>
        /// Creates in the warehouse one split shipping order sent by the transport system; returns
        /// the new order id.
        /// </summary>
        public string TMSSplitShippingOrderSyncToWms(ShippingOrderEditDTO order)
        {
            IShippingOrderService shippingOrderService = _unity.Resolve<IShippingOrderService>();
            return shippingOrderService.CreateOrder(order);
        }

        public string CreatedOrderAndShipped(ShippingOrderEditDTO order)
        {
            //1-创建订单 -- > 已分配 --已拣货  (状态到这里就行了)
            //2-已拣货 --> 已备货 --> 已发货
            IShippingOrderService shippingOrderService = _unity.Resolve<IShippingOrderService>();
            // With auto-commit off, order creation and the processing below go through one final
            // Commit. If AllocatedAndPicked throws, auto-commit is not restored and Commit is not
            // called.
            shippingOrderService.SetIsAutoCommit(false);
            string resultcode= shippingOrderService.CreateOrder(order);
            // The related data cached while creating the order is reused, so the processors work
            // from it.
            var relatedData = shippingOrderService.GetShippingrRelatedData();
            AllocatedAndPicked( resultcode , relatedData);
            shippingOrderService.SetIsAutoCommit(true);
            shippingOrderService.Commit();
            return resultcode;

        }

        /// <summary>
        /// 分配与拣货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="shippingRelatedData"></param>
        private void AllocatedAndPicked(string shippingOrderId, CacheShippingOrderRelatedData shippingRelatedData)
        {
            //reset details
            shippingRelatedData.Register(shippingOrderId, null);

            //取得GRID列表
            var details = shippingRelatedData.GetDetails();
            // An order without details skips all processing, but the caller still commits the
            // created order.
            if (details.Count == 0)
            {
                return;
            }

            // Distinct SKU ids limit the SKU and allocation-rule caching to what this order uses.
            string[] owner_skuids = details.Select(n => n.SKU_ID).Distinct().ToArray();

            AllocationProcessor allocationProcessor;
            PickProcessor pickProcessor;
            ShippingProcessor shippingProcessor;
            Dictionary<decimal, decimal?> sequenceNOInPicking;

            // SKU info and allocation rules are cached under SKU_OWNER_ID, falling back to
            // OWNER_ID when that is null.
            if (shippingRelatedData.GetOrder() != null)
            {
                var cacheOwnNodeI = _unity.Resolve<CacheOwnerInfo>();
                var allocateRule = _unity.Resolve<CacheRuleInfo>();
                cacheOwnNodeI.CacheOutboundSkuInfos(shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID, owner_skuids);
                cacheOwnNodeI.CacheAllocateRuleInfo(allocateRule, shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID, owner_skuids);
            }

            allocationProcessor = _unity.Resolve<AllocationProcessor>();
            pickProcessor = _unity.Resolve<PickProcessor>();
            shippingProcessor = _unity.Resolve<ShippingProcessor>();

            // Each processor stops committing by itself, so the caller's final Commit is the only
            // commit.
            allocationProcessor.DisabledAutoCommit();
            pickProcessor.DisabledAutoCommit();
            shippingProcessor.DisabledAutoCommit();

            // The quantity still open per LINE_ID is ORDER_QTY minus ALLOCATED, PICKED and
            // SHIPPED, summed over rows. One row with 10 ordered, 3 allocated and nothing picked
            // or shipped gives 7.
            sequenceNOInPicking = details.GroupBy(n => n.LINE_ID).ToDictionary(n => n.Key, n => n.Sum(a => a.ORDER_QTY - a.ALLOCATED_QTY - a.PICKED_QTY - a.SHIPPED_QTY));
            allocationProcessor.SetRelatedData(shippingRelatedData);
            allocationProcessor.SkipStep = OrderOptionStep.Pick;
            allocationProcessor.IsUsedNewUpdateOrder = true;
            ((OutboundFlowAbstratorProcessor)allocationProcessor).SetOptions(new ShippingOrderOptions() { IsCheckOrderStatus=false});

            pickProcessor.SetRelatedData(shippingRelatedData);
            // Picking reuses the details already in the related data instead of reloading them,
            // and also ignores order status.
            pickProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsCheckOrderStatus = false });
            pickProcessor.SkipStep = OrderOptionStep.Pick;
            pickProcessor.SetIsProcessIgnoreStatus(true);
            pickProcessor.IsUsedNewUpdateOrder = true;

            shippingProcessor.SetRelatedData(shippingRelatedData);
            // Shipping uses the same no-reload, no-status-check options as picking.
            shippingProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsCheckOrderStatus = false });
            shippingProcessor.SkipStep = OrderOptionStep.Shipping;
            shippingProcessor.SetIsProcessIgnoreStatus(true);
            shippingProcessor.IsUsedNewUpdateOrder = true;

            
            // The order here is required. Pick takes the allocation processor's PickDetails, and
            // shipping takes the pick processor's PickDetails, so each step must run after the one
            // it reads from.
            allocationProcessor.SetProcessData(sequenceNOInPicking);
            allocationProcessor.Exceute(shippingOrderId);

            pickProcessor.SetProcessData(allocationProcessor.PickDetails);
            pickProcessor.Exceute(shippingOrderId);

            shippingProcessor.SetProcessData(pickProcessor.PickDetails);
            shippingProcessor.Exceute(shippingOrderId);
        }

    }
}
