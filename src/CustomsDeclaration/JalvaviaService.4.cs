using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JalvaviaService : BaseService, IJalvaviaService
    {
#if CANNOT_COMPILE // never called; StockupProcessor.SetProcessData(5)/GeneratePickDetail(6), OutboundDataPrepare.Init without picks, a 15-argument CacheShippingOrderRelatedData.SetData and TriggerPreReplenishment are written nowhere in the tree
        /// <summary>
        /// 锁定下拉库存
        /// </summary>
        /// <param name="stockups"></param>
        /// <param name="pickedQty"></param>
        /// <param name="lpnId"></param>
        public void StockupPickBySku(List<shipping_stockup_detail> stockups,decimal pickedQty, string lpnId,string shippingContainerId,bool isContainerPickCompleted, LotAttributeDTO lot = null)
        {
            CheckSkuUnique(stockups);
            CheckStockupQty(stockups, pickedQty);
            
            //需要处理波次信息
            List<OrderDetailAction> actions = stockups.GroupBy(x => x.SHIPPING_ORDER_ID).Select(x => new OrderDetailAction
            {
                OrderId = x.Key,
                LineIds = x.Select(n => n.LINE_ID).ToList()
            }).ToList();
            // Serializes allocation on these order lines across requests. The lock is held until
            // the using block ends, which covers the transaction and the queuing of the background
            // task but not the task's run.
            using (var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Allocate", actions))
            {
                proxy.SetWhId(CommonMethod.GetWhGid(_unity));
                proxy.Lock();

                //转换为波次分配信息
                var waveStockups = GenerateStockupPickInfo(stockups,lpnId,pickedQty,lot).GroupBy(n => n.SHIPPING_ORDER_ID).ToArray();

                //获取订单和skuId
                List<string> orderIds = waveStockups.Select(n => n.Key).ToList();
                // Everything below assumes every stockup shares one owner and one SKU, taken from
                // the first entry. The checks at the top of the method are there to reject mixed
                // input before the lock is taken.
                string ownerId = stockups.First().OWNER_ID;
                string skuId = stockups.First().SKU_ID;

                //处理分配
                var stockupProcessor = _unity.Resolve<StockupProcessor>();
                var allocationProcessor = _unity.Resolve<AllocationProcessor>();
                var pickProcessor = _unity.Resolve<PickProcessor>();
                ShippingOrderRelatedData relatedData = _unity.Resolve<ShippingOrderRelatedData>();
                var containerService = _unity.Resolve<ShippingContainerService>();

                var commonData = new OutboundDataPrepare(_unity);
                List<shipping_order> shippingOrders = new List<shipping_order>();
                List<shipping_process> shippingProcesses = new List<shipping_process>();
                List<shipping_process_list> shippingProcessLists = new List<shipping_process_list>();
                List<shipping_trade_partner> shippingTradePartners = new List<shipping_trade_partner>();
                List<shipping_transport> shippingTransports = new List<shipping_transport>();
                List<shipping_udf> shippingUdfs = new List<shipping_udf>();
                // Only lines of these orders for this one SKU are loaded, so the line lookup
                // inside the loop can only find lines of that SKU.
                List<shipping_order_detail> shippingOrderDetails = _repo.GetByQuery<shipping_order_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.SKU_ID == skuId);
                commonData.Init(orderIds, shippingOrders, shippingProcesses, shippingProcessLists, shippingTradePartners, shippingTransports, shippingUdfs);

                allocationProcessor.SetRelatedData(relatedData);
                allocationProcessor.BatchOperations();
                allocationProcessor.SkipStep = OrderOptionStep.Pick;
                allocationProcessor.IsUsedNewUpdateOrder = true;

                pickProcessor.SetRelatedData(relatedData);
                pickProcessor.BatchOperations();
                pickProcessor.SkipStep = OrderOptionStep.Pick;
                pickProcessor.SetIsProcessIgnoreStatus(true);
                pickProcessor.IsUsedNewUpdateOrder = true;

                // A SKU with no pallet quantity yields 0, so the whole-pallet tag further down can
                // only match when the picked quantity is also 0.
                decimal PalletQty = _cacheOwnerInfo.GetSkuRule(ownerId, skuId).PALLET_QTY.GetValueOrDefault();

                var pickDetailMap = new Dictionary<string, List<ShippingPickDetailQueryDTO>>();

                // Pick details for every order are generated before the transaction opens. A
                // failure here writes nothing.
                foreach (var sbos in waveStockups)
                {
                    string orderId = sbos.Key;

                    IGrouping<decimal, ShippingWaveStockupDTO>[] detailStockupOptions = sbos.GroupBy(n => n.ORDER_LINE_ID).ToArray();

                    List<ShippingPickDetailQueryDTO> pickInfoList = new List<ShippingPickDetailQueryDTO>();

                    foreach (var item in detailStockupOptions)
                    {
                        var lineId = item.Key;
                        var first = shippingOrderDetails.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId && n.LINE_ID == lineId);

                        if (first == null)
                        {
                            // A stockup pointing at a line that is not in the loaded details
                            // aborts the whole call before any database write.
                            throw new NullReferenceException(C.R($"{orderId},{lineId}出库明细不存在"));
                        }

                        stockupProcessor.SetProcessData(first, true, true, null, true);
                        var pickPageList = stockupProcessor.GeneratePickDetail(item.ToList(), true, true, false, Decimal.Zero, null);

                        pickInfoList.AddRange(pickPageList);
                    }

                    pickDetailMap.Add(orderId, pickInfoList);
                }

                List<shipping_pick_detail> finalPickDetailInfo = new List<shipping_pick_detail>();

                //下拉单现在会修改订单 库存原因  
                IDbContextTransaction tran = _unitOfWork.DataContext.Database.BeginTransaction();
                try
                {
                    foreach (var item in pickDetailMap)
                    {
                        string orderId = item.Key;
                        var pickDetails = item.Value;

                        //设置订单相关数据
                        relatedData.Register(orderId);

                        //设置订单相关数据
                        relatedData.SetData(shippingOrders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId), shippingProcesses.FirstOrDefault(n => n.ORDER_ID == orderId),
                            shippingProcessLists.Where(n => n.ORDER_ID == orderId).ToList(), null, null,
                            null, null, shippingTradePartners.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId), shippingTransports.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                            shippingUdfs.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId), null, null, null, null, null);

                        //订单分配
                        allocationProcessor.SetProcessData(pickDetails);
                        // Allocation must run first. The pick processor is fed the pick details
                        // that allocation produced for this order.
                        allocationProcessor.Exceute(orderId);

                        //明细分配
                        //头订单和订单明细处理完成之前这个时候还是待处理状态

                        pickProcessor.SetStockups(waveStockups.First(n => n.Key == orderId).ToList());

                        pickProcessor.SetProcessData(allocationProcessor.PickDetails);

                        foreach (var pg in allocationProcessor.PickDetails)
                        {
                            // The tag depends on the total picked quantity, not on each detail.
                            // With a pallet quantity of 40, a pick of 40 is tagged 整托 and a pick
                            // of 39 is tagged 箱拣.
                            pg.PICK_UDF1 = pickedQty == PalletQty ? "整托" : "箱拣";
                            CalculatePickDetailUomAndVol(pg,stockups);
                        }
                        pickProcessor.Exceute(orderId);

                        finalPickDetailInfo.AddRange(pickProcessor.PickDetails);
                    }

                    // The processors run in batch mode, so the writes gathered for all orders are
                    // flushed here once, still inside the transaction.
                    allocationProcessor.Operations();
                    pickProcessor.Operations();

                   
                    // Container handling happens only when a container id is given. The completion
                    // flag decides between a partial pick and a full pick of the container.
                    if (!string.IsNullOrEmpty(shippingContainerId))
                    {
                        containerService.SetData(shippingContainerId);
                        containerService.Attached(finalPickDetailInfo, false);
                        containerService.SetExtendInfo(_containerInfo);
                        if (!isContainerPickCompleted)
                        {
                            containerService.PartPick();
                        }
                        else 
                        {
                            containerService.Picked();
                        }
                    }
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A failing rollback is only logged, so the original exception is the one
                        // rethrown to the caller.
                        tran.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    ex.LogError();
                    throw;
                }
                finally
                {
                    if (tran != null)
                    {
                        tran.Dispose();
                    }
                }

                // The location is occupied only after the commit. A failure here is logged and
                // does not undo the committed pick.
                if (isContainerPickCompleted) 
                {
                    //把库位占了
                    try
                    {
                        this.OccupyFreeLoc(stockups.First().LOC, ownerId, skuId, true);
                    }
                    catch (Exception ex)
                    {
                        ex.LogError();
                    }
                }
                // Wave ids come from the orders loaded by Init. Orders without a wave are skipped,
                // and duplicates are removed so each wave is updated once.
                string[] waveIds = shippingOrders.Where(n => !string.IsNullOrEmpty(n.WAVE_ID)).Select(n => n.WAVE_ID).Distinct().ToArray();
                var locIds = stockups.Select(n => n.LOC).Distinct().ToList();
               
                // Replenishment and the wave update run in the background after the commit, with
                // their own unit of work. Their failures never reach the caller.
                _unity.Resolve<TaskContextWithWh>().RunAsync((ids,taskUnity) =>
                {
                    using var replenishmentProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ReplenishmentOperationDesc>("NewAllocatedReplenishment");

                    replenishmentProxy.SetWhId(CommonMethod.GetWhGid(taskUnity));

                    // The general replenishment lock is taken first. After that, one lock is taken
                    // per picked location, each retried up to three times.
                    replenishmentProxy.Lock();

                    foreach (var it in locIds)
                    {
                        //锁定补货完成的越库补货
                        replenishmentProxy.Init(orderId: it,condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes,
                        skuId: skuId);
                        replenishmentProxy.Lock();
                    }

                    try
                    {

                        var unitOfWork=  taskUnity.Resolve<UnitOfWork<scmwmsContext>>();
                        TriggerPreReplenishment(ownerId,skuId, locIds);

                        unitOfWork.Commit(true);
                    }
                    catch (Exception e)
                    {
                        // The exception is swallowed on purpose, because unprocessed orders are
                        // picked up later by the background service. The wave update below still
                        // runs.
                        LogEx.LogError("拣货触发补货任务处理失败");
                        LogEx.LogError(e);
                        //后台服务会处理未处理的订单 不要抛异常
                    }

                    UpdateWave(ids as IEnumerable<string>);
                }, waveIds);
            }
        }
#endif

        /// <summary>
        /// 施放地坪
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="platformId"></param>
        public void ReleasePlatform(string loadId,string platformId)
        {
            load_order loadOrder = SetLoadOrder(loadId);
            CheckLoadOrder(loadOrder, loadId, platformId);
            // A platform can be released only once the load order has reached at least the Load
            // status.
            if (Convert.ToInt32(loadOrder.LOAD_STATUS) < LoadOrderStatus.Load)
            {
                throw new BusinessException("装车单号" + loadId + ",未装车完成");
            }
            string gId = BuildPlatformGId(platformId);
            SCMConfigrationClinet.GetInstance().ToReleaseManyPlatforms(new List<string> { gId });
        }

        private string BuildPlatformGId(string platformId)
        {
             var user = UserContext.GetLoginUser();
             // The platform key is login TTID, warehouse name and platform id joined by dots. For
             // example, "T1", "WH1" and "P3" give "T1.WH1.P3".
             return user.TTID + "." + _whModel.WH_NAME + "." + platformId;
        }
        private load_order SetLoadOrder(string loadId)
        {
            return _repo.GetByID<load_order>(loadId);
        }
        private void CheckLoadOrder(load_order loadOrder, string loadId,string platformId)
        {
            if (loadOrder == null) {
                throw new BusinessException("装车单号" + loadId + ",数据不存在或已删除");
            }
            // The platform on the load order (LOAD_UDF1) must equal the requested one. This stops
            // one load from freeing or taking another load's platform.
            if (loadOrder.LOAD_UDF1 != platformId)
            {
                throw new BusinessException("装车单号" + loadId + ",门卫信息有误");
            }
        }
        /// <summary>
        /// 占用地坪
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="platformId"></param>
        public void UsingPlatform(string loadId, string platformId)
        {
            load_order loadOrder = SetLoadOrder(loadId);
            CheckLoadOrder(loadOrder, loadId, platformId);
            string gId = BuildPlatformGId(platformId);
            SCMConfigrationClinet.GetInstance().ToUseManyPlatforms(new List<string> { gId });
        }

        public void SendNoticeCabinetMessage(load_order loadOrder)
        {
            if (loadOrder == null)
            {
                throw new BusinessException(C.R("Outbound_000091"));
            }
            // Without a carrier there is no provider to look up, so nothing is logged and no error
            // is raised.
            if (!string.IsNullOrEmpty(loadOrder.CARRIER_ID))
            {
                var user = SCM.WMS7.Service.Common.Utility.GetLoginUser();
                var load = WmsAutoMapper.Mapper.Map<load_order, LoadOrderEditDTO>(loadOrder);
                // The provider key is TTID, LOAD_UDF19 and carrier id joined by dots, for example
                // "T1.S2.C9".
                string sgid = user.TTID + "." + loadOrder.LOAD_UDF19 + "." + loadOrder.CARRIER_ID;
                SearchParameters searchPars = new SearchParameters();
                searchPars.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "ServiceProviderGID",
                    Method = QueryMethod.Equal,
                    Value = sgid
                });
                var providers = SCMConfigrationClinet.GetInstance().GetQueryServiceProviderModeList(ref searchPars);
                // The event is logged only when a provider matches, and the first match wins. When
                // nothing matches, the method returns silently.
                if (providers.Count > 0 && providers != null)
                {
                    load.ServiceProviderGid = providers.First().ServiceProviderGID;
                    load.ServiceProviderID = providers.First().ServiceProviderID;
                    string sessionId = SCM.WMS7.Service.Common.Utility.GetUserSessionID();
                    string whGid = CommonMethod.GetWhGid(_unity);
                    MessageTool.SaveEventLog("WMS", "装车单通知摆柜", JsonConvert.JsonSerializer(load, false), user, sessionId, null, null, whGid, loadOrder.LOAD_ID);
                }
            }
        }

        /// <summary>
        /// 更新波次汇总及状态 of each wave, under the wave's UpdateWave lock (as the shipping order app
        /// service does).
        /// </summary>
        private void UpdateWave(IEnumerable<string> waveIds)
        {
            if (waveIds == null) return;
            foreach (var waveId in waveIds.Where(n => !string.IsNullOrEmpty(n)).Distinct())
            {
                using (var quantumLockProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("UpdateWave", waveId,
                    null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    quantumLockProxy.SetWhId(CommonMethod.GetWhGid(_unity));
                    quantumLockProxy.Lock();
                    _unity.Resolve<OutboundCommonMethod>().UpdateWaveStatus("", waveId, CommonMethod.GetWh(_unity), _unity, true);
                }
            }
        }
    }
}
