using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.Applications.UDF;
using Quantum.Applications.UDF.Encode;
using Quantum.DynamicProxy.SystemData;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.Cloud.DTO.Param.WayBill;
using SCM.Contract.Configration.IService.ILog;
using SCM.Contract.WMS7.DTO.Query;
using SCM.Contract.WMS7.IService.IPage.IBasedataMftPage;
using SCM.Contract.WMS7.IService.IPage.IOutboundMftPage;
using SCM.Contract.WMS7.IService.ISearch.ISearch;
using SCM.Contract.WMS7.IService.ISearch.IThirdWeb;
using SCM.Database.EntityFramework.Interface.Base;
using SCM.Log.DTO.WMSOperation;
using SCM.Message.DTO.WMSDTO;
using System.Collections.Concurrent;
using SCM.RoleManage.DTO;
using SCM.WMS7.Data.Basedata.Repository;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Api.Response;
using SCM.WMS7.DTO.Desk;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.Outbound;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Hubs;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Basedata;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.From.Query;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.ConfigurationManage;
using SCM.WMS7.Service.ConfigurationManage.MainFtpManage;
using SCM.WMS7.Service.ConfigurationManage.OutCarrerBillRuleManage;
using SCM.WMS7.Service.Execute.TaskGenerate;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Log;
using SCM.WMS7.Service.IService.Outbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.From.Query;
using SCM.WMS7.Service.Outbound.Printing;
using SCM.WMS7.Service.Outbound.Redis;
using SCM.WMS7.Service.Outbound.Review;
using SCM.WMS7.Service.Outbound.WaveReview;
using SCM.WMS7.Service.Review;
using SCM.WMS7.Service.ServiceNew.Outbound;
using SCM.WMS7.Service.ServiceNew.Outbound.Review;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Validate.Wave;
using SCM.WMS7.SignalRHub;
using SCM.WMS7.ViewModel.Api;
using SCM.WMS7.ViewModel.Api.Review;
using SCM.WMS7.ViewModel.Model.Printing;
using SCM.WMS7.ViewModel.ViewModels.Manage;
using SCM.WMS7.ViewModel.ViewModels.Manage.Edit;
using SCM.WMS7.ViewModel.ViewModels.Manage.Edit.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using ReviewProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReviewProcessor;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 出库复核、包装、称重、出库
    /// </summary>
    public partial class ShippingOrderReviewAppService : ShippingOrderAppService
    {
        #region Webapi使用的参数
        /// <summary>
        /// The hooks are optional. Each call site uses ?. and skips a hook that was never set.
        /// </summary>
        private ICommandProcessor preProcess;
        private IProcessor additionalProcess;
        private IDataProcessor<shipping_pick_detail> pickAdditionalProcess;
        /// <summary>
        /// This holds the response of the last waybill fetched during sealing. With several
        /// packings, only the last one fetches.
        /// </summary>
        public CarrierInterfaceResponse InterfaceResponse;
        public ILoadDataProvide LoadDataProvide { get; set; }
        #endregion
        public ShippingOrderReviewAppService(IWmsWorkContext Unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(Unity, unitOfWork, unitOfWorkWrap)
        {
        }

        public void SetPreProcess(ICommandProcessor preProcess)
        {
            this.preProcess = preProcess;
        }
        public void SetAdditionalProcess(IProcessor additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }
        public void SetAdditionalProcess(IDataProcessor<shipping_pick_detail> pickAdditionalProcess)
        {
            this.pickAdditionalProcess = pickAdditionalProcess;
        }

        /// <summary>
        /// 整单取消复核
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <returns></returns>
        public List<SyncResult> CancelWholeOrderPacking(List<string> shippingOrderIds)
        {
            UnitOfWorkWrap.UsingNewTracking();

            #region 缓存数据
            var processResult = new List<SyncResult>();
            var reivewProc = Unity.Resolve<ReviewProcessor>();
            var packingService = Unity.Resolve<ShippingPackingServiceNew>();
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            IShippingPackingRelatedData shippingPackingRelatedData = Unity.Resolve<IShippingPackingRelatedData>();
            List<shipping_order_detail> lineList = new List<shipping_order_detail>();

            List<shipping_packing> lstPackingOrder = shippingPackingRelatedData.GetPackings(shippingOrderIds);

            var invalidStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed };
            shippingRelatedData.Fill(shippingOrderIds, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(),
                details: lineList, picks: new List<shipping_pick_detail>(),
                detailFilter: n => n.REVIEWED_QTY > 0 && !invalidStatus.Contains(n.ORDER_STATUS_SC),
                pickFilter: n => n.REVIEWED_QTY > 0 && !invalidStatus.Contains(n.ORDER_STATUS_SC));
            // If no reviewed, live detail exists for any of the ids, the whole call fails before
            // any order is touched, and no per-order results are returned.
            if (!lineList.Any())
            {
                throw new BusinessException(C.R("Outbound_001188"));
            }
            #endregion

            #region 逻辑代码
            InitWholeOrderProcess(reivewProc, false);
            packingService.SetRelatedData(shippingRelatedData);

            var orderDetailData = GetOrderDetailProcess(lineList);
            var isDetached = IsOrderNeedDetached(orderDetailData);
            UnitOfWorkWrap.SetDetachedCommitted(isDetached);
            var waveIds = new List<string>();
            #endregion
            foreach (var process in orderDetailData)
            {
                // Each order commits on its own inside the loop. A failure is caught per order, so
                // earlier orders stay committed and later ones still run.
                UnitOfWorkWrap.ProhibitCommit();
                var shippingOrderId = process.OrderId;
                var packingOrder = lstPackingOrder.FirstOrDefault(n=>n.SHIPPING_ORDER_ID== shippingOrderId);
                try
                {
                    OrderProcessLockWrap(shippingOrderId, "取消装箱复核", () =>
                    {
                        // NoWait means a packing already held by another operation is not waited
                        // for.
                        using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CancelPacking", packingOrder?.SHIPPING_PACKING_ID, null,
                            FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
                        {
                            l.SetWhId(Unity.GetWhGid());
                            // An order without a packing record is processed without taking the
                            // CancelPacking lock, because there is no packing id to lock on.
                            if (packingOrder != null)
                                l.Lock();
                            var processLineIds = process.LineIds;
                            shippingRelatedData.Register(shippingOrderId, n => processLineIds.Contains(n.LINE_ID));
                            var picks = shippingRelatedData.GetPicks();
                            var pickGroups = picks.GroupBy(n => n.ORDER_LINE_ID.GetValueOrDefault()).ToDictionary(n => n.Key, n => n.ToList());
                            var details = shippingRelatedData.GetDetails().Where(n => pickGroups.ContainsKey(n.LINE_ID)).ToList();
                            UnitOfWorkWrap.Trackings(details);
                            UnitOfWorkWrap.Trackings(picks);
                            TrackingOrder(shippingRelatedData);
                            // The indexer cannot miss because details were filtered to line ids
                            // present in pickGroups. Picks with no ORDER_LINE_ID are grouped under
                            // 0. Each pick is cancelled by its whole reviewed quantity.
                            reivewProc.SetProcessData(details.ToDictionary(n => n, n => pickGroups[n.LINE_ID].ToDictionary(m => m, m => m.REVIEWED_QTY.GetValueOrDefault())));
                            reivewProc.Cancel(shippingOrderId);
                            if (packingOrder != null)
                            {
                                packingService.Init(packingOrder.SHIPPING_PACKING_ID);
                                packingService.Delete();
                            }
                            // This is checked before the commit so an order whose process lock has
                            // expired is never written. The exception is caught below and reported
                            // as IS_OK "N".
                            if (IsLockExpired)
                            {
                                throw new BusinessException(C.R("Outbound_001189"));
                            }
                            AppServiceCommon.Commit(this, () => AppServiceCommon.SendMessage(Unity));
                            processResult.Add(new SyncResult
                            {
                                IS_OK = "Y",
                                ShippingOrderId = shippingOrderId
                            });
                            // A wave id is recorded only after this order has committed, and only
                            // once, so UpdateWave sees only waves that were actually changed.
                            if (!string.IsNullOrEmpty(reivewProc.Order.WAVE_ID) && !waveIds.Contains(reivewProc.Order.WAVE_ID))
                            {
                                waveIds.Add(reivewProc.Order.WAVE_ID);
                            }
                        }
                    }
                    );
                }
                catch (Exception ex)
                {
                    processResult.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ShippingOrderId = shippingOrderId,
                        ERROR_MSG = ex.Message
                    });
                    LogEx.LogInfo("取消复核出错");
                    LogEx.LogError(ex);
                }
                finally
                {
                    ResetOrderProcessLockWrap();

                }
            }
            UpdateWave(waveIds);
            return processResult;
        }

        #region Scana and manu应用
        public OutReviewOrderIdInfo ScanOrderId(string orderId, bool isCanWeight)
        {
            var provide = Unity.Resolve<ILoadDataProvideManager>().GetProvide(orderId);
            provide.ValidateAndInterceptOrder(isCanWeight);
            // The provider is kept on the service so later calls, such as building carton info,
            // reuse the scanned order.
            LoadDataProvide = provide;
            return provide.GetOrderIdInfo();
        }

        public OutReviewOrderIdInfo ScanSkuId(OutReviewOrderIdInfo OrderIdInfo,
            string skuId, bool isCanWeight)
        {
            var provide = Unity.Resolve<ILoadDataProvideManager>().CreateProvide(OrderIdInfo);
            // The SKU is identified before validation, so validation sees the order the SKU
            // resolves to.
            provide.IdentifyOrder(skuId);
            provide.ValidateAndInterceptOrder(isCanWeight);
            LoadDataProvide = provide;
            return provide.GetOrderIdInfo();
        }

#if CANNOT_COMPILE // called by nothing; ShippingPackingServiceNew.BuildCartonNoInfo/CalcCartonInfo exist nowhere
        public CartonNoInfo GetOrGenerateCartonNoInfo(string shippingOrderId, string shippingPackingId,
            ShippingOrderReviewOptions options = null)
        {
            // The carton number is built under a lock on the packing id. It uses the data provider
            // kept by the last scan.
            using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("GetPackingCartonNo", shippingPackingId, null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                l.SetWhId(Unity.GetWhGid());
                l.Lock();
                var service = Unity.Resolve<ShippingPackingServiceNew>();
                service.Init(shippingPackingId);
                service.SetOptions(options);
                service.SetLoadDataProvide(LoadDataProvide);
                return service.BuildCartonNoInfo(shippingOrderId);
            }
        }

        public CartonNoInfo CalcCartonInfo(OutReviewOrderIdInfo outReviewOrderIdInfo, ShippingOrderReviewOptions options = null)
        {
            var service = Unity.Resolve<ShippingPackingServiceNew>();
            service.Init(outReviewOrderIdInfo.ShippingPackingId);
            service.SetOptions(options);
            return service.CalcCartonInfo();
        }
#endif

        public string GenerateCartonNo(OutReviewOrderIdInfo outReviewOrderIdInfo)
        {
            using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("GetPackingCartonNo", outReviewOrderIdInfo.ShippingPackingId, null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                l.SetWhId(Unity.GetWhGid());
                l.Lock();
                var service = Unity.Resolve<ShippingPackingServiceNew>();
                service.Init(outReviewOrderIdInfo.ShippingPackingId);
                return service.GenerateCartonNo();
            }
        }

        public void WavePacking(List<OrderReviewInfo> OrderReviewInfos, string cartonNo, string waveId = null, ShippingOrderReviewOptions options = null,
            ILoadDataProvide dataProvide = null)
        {
            using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PackingReview", (string)null, null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                l.SetWhId(Unity.GetWhGid());
                foreach (var OrderReviewInfo in OrderReviewInfos)
                {
                    // Each shipping order id is locked under the same manager before any data is
                    // loaded, so the wave packing touches only orders it holds.
                    l.Init(OrderReviewInfo.ShippingOrderId);
                    l.Lock();
                }
                #region 装箱数据准备
                UnitOfWorkWrap.ProhibitCommit();
                var shippingOrderIds = OrderReviewInfos.Select(x => x.ShippingOrderId).ToList();

                var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
                shippingRelatedData.Fill(shippingOrderIds, process: new List<shipping_process_list>(),
                    parters: new List<shipping_trade_partner>());

                var provideFactory = Unity.Resolve<IWaveReviewProvideFactory>();
                provideFactory.SetRelatedData(shippingRelatedData);
                provideFactory.SetLoadDataProvide(dataProvide);
                provideFactory.SetOptions(options ?? new ShippingOrderReviewOptions());
                #endregion

                #region 执行装箱 
                foreach (var inputParams in OrderReviewInfos)
                {
                    shippingRelatedData.Register(inputParams.ShippingOrderId);
                    provideFactory.Init(inputParams);
                    provideFactory.SetCartonNo(cartonNo);
                    provideFactory.Exceute();
                }
                #endregion

                // The wave update runs inside the commit callback and only when a wave id was
                // passed. Messages are sent after the commit.
                AppServiceCommon.Commit(this, () =>
                {
                    if (waveId.IsNotNullOrEmpty())
                    {
                        UpdateWave(waveId);
                    }
                });
                AppServiceCommon.SendMessage(Unity);
            }
        }

        public void ManualPacking(OutReviewOrderIdInfo orderIdInfo, string cartonNo, string skuId, decimal reviewQty,
            ShippingOrderReviewOptions options = null, ILoadDataProvide dataProvide = null, string cartonType = "",
            List<string> serialNos = null, string reviewWorkId = null, string carrierId = null, string adviseCartonType = null)
        {
            // The pre-check event is sent before the lock is taken and before any data is loaded.
            ManuPackingPreSendMessage(orderIdInfo);

            var processor = Unity.Resolve<ReviewProcessor>();    //用作装箱复核
            var serialServiceNew = Unity.Resolve<SerialServiceNew>();
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            var isSerial = !serialNos.IsEmpty();

            processor.SetRelatedData(shippingRelatedData);
            // Options are created lazily. When none are given, default review options are used.
            ShippingOrderOptions func() => options ?? new ShippingOrderReviewOptions();
            var shippingOrderId = orderIdInfo.ShippingOrderId;
            var shippingPackingId = orderIdInfo.ShippingPackingId;
            void act()
            {
                var invailedStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed };
                // Only picks that still have picked but unreviewed quantity, and are not cancelled
                // or closed, are loaded.
                shippingRelatedData.Fill(new List<string> { shippingOrderId }, null, null, null, null,
                    null, null, null, null, null, new List<shipping_pick_detail>(),
                pickFilter: n => n.PICKED_QTY > n.REVIEWED_QTY && !invailedStatus.Contains(n.ORDER_STATUS_SC));

                shippingRelatedData.Register(shippingOrderId);
                processor.IsUsedNewUpdateOrder = true;
                processor.DisabledAutoCommit();
                preProcess?.Exceute();

                Dictionary<shipping_pick_detail, decimal> prodess = null;
                // With a data provider, the picks come from the provider instead of being looked
                // up by order and SKU.
                if (dataProvide != null)
                {
                    prodess = processor.GenerateProcessData(dataProvide.GetPickDetails(skuId), reviewQty);
                }
                else
                {
                    prodess = processor.GenerateProcessData(shippingOrderId, skuId, reviewQty);
                }

                // An empty result means the SKU is not on the order or the quantity exceeds what
                // is left to review.
                if (prodess.Count == 0)
                {
                    throw new BusinessException(
                        shippingPackingId + "," + string.Format(C.R("货品[{0}]不存在"), skuId) + C.R("或") + C.R("装箱数量大于拣货数量"));
                }
                var packingService = Unity.Resolve<ShippingPackingServiceNew>();
                packingService.SetLoadDataProvide(dataProvide);
                UnitOfWorkWrap.ProhibitCommit();
                processor.SetProcessData(prodess);

                processor.SetLoadDataProvide(dataProvide);
                processor.SetCartonNo(cartonNo);
                processor.Exceute(shippingOrderId);
                packingService.Init(shippingPackingId);
                packingService.SetRelatedData(shippingRelatedData);
                packingService.SetOptions(processor.ReviewOptions);
                packingService.SetReviewWorkId(reviewWorkId);
                packingService.SetCarrierId(carrierId);
                // Packing must follow processor.Exceute because it reads processor.ProcessDetail,
                // which is produced there.
                packingService.Packing(skuId, cartonNo, reviewQty, processor.ProcessDetail, cartonType, adviseCartonType);

                if (isSerial)
                {
                    //系列号装箱
                    serialServiceNew.Init(shippingRelatedData.GetOrder().OWNER_ID, skuId, shippingRelatedData.GetOrder().SKU_OWNER_ID);
                    Dictionary<string, shipping_packing_detail_list> serialDics = new Dictionary<string, shipping_packing_detail_list>();
                    // Every serial number maps to the same packing detail row. A serial number
                    // given twice makes Dictionary.Add throw before anything is reviewed.
                    serialNos.ForEach(s => serialDics.Add(s, packingService.PackingDetail));

                    var serialDetails = serialServiceNew.GenerateDetails(shippingOrderId, serialDics, reviewQty);
                    serialServiceNew.SetProcessData(serialDetails);
                    serialServiceNew.Reveiw();
                }
            }
            // The carton number is attached to the lock as extra info, while the lock key is the
            // packing id.
            var otherInfo = FunctionStatusProxyService.QuantumLockManagerProxy.GetOtherInfo("CartonNo", cartonNo);
            using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PackingReview", shippingPackingId, null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null, otherInfo))
            {
                l.SetWhId(Unity.GetWhGid());
                l.Lock();
                OrderManualProcess(shippingOrderId, "装箱复核", processor, act, skuId, null, func);
            }
        }

        public void OrderReview(List<string> shippingOrderIds, List<OrderReviewSkuInfo> orderReviewSkuInfos)
        {
            using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("OrderReview", (List<OrderDetailAction>)null))
            {
                l.SetWhId(Unity.GetWhGid());
                foreach (var shippingOrderId in shippingOrderIds)
                {
                    l.Init(shippingOrderId);
                    l.Lock();
                }

                var invailedStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed };
                var processor = Unity.Resolve<ReviewProcessor>();
                var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
                List<shipping_pick_detail> loadPicks = new List<shipping_pick_detail>();
                UnitOfWorkWrap.ProhibitCommit();
                preProcess?.Exceute();
                // IsKeepSurplusReviewQty is switched on for both batch review and re-review.
                InitProcess(processor, new ShippingOrderReviewOptions
                {
                    IsKeepSurplusReviewQty = true
                });
                var skuIds = orderReviewSkuInfos.Select(s => s.SkuId).Distinct().ToList();
                shippingRelatedData.Fill(shippingOrderIds, picks: loadPicks, pickFilter: n => n.PICKED_QTY > n.REVIEWED_QTY && skuIds.Contains(n.SKU_ID) &&
                !invailedStatus.Contains(n.ORDER_STATUS_SC));
                // Orders with no matching open picks produce no group and are skipped without
                // error. The existence check only runs for orders that have picks.
                foreach (var items in loadPicks.GroupBy(n => n.SHIPPING_ORDER_ID))
                {
                    shippingRelatedData.Register(items.Key);
                    var newProcess = processor.GenerateProcessData(items.ToList(), orderReviewSkuInfos);
                    CheckProcessDataExist(orderReviewSkuInfos.Select(s => s.SkuId).Distinct().Plain(","), items.Key, newProcess);
                    processor.SetProcessData(newProcess);
                    processor.Exceute(items.Key);
                    pickAdditionalProcess?.Exceute(newProcess.Select(s => s.Key).ToList());
                }
                // A single commit covers every order in the batch.
                AppServiceCommon.Commit(this);
                AppServiceCommon.SendMessage(Unity);
            }
        }

        public void OrderRereview(List<string> shippingOrderIds, List<OrderReviewSkuInfo> orderReviewSkuInfos)
        {
            using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("OrderReReview", (List<OrderDetailAction>)null))
            {
                l.SetWhId(Unity.GetWhGid());
                foreach (var shippingOrderId in shippingOrderIds)
                {
                    l.Init(shippingOrderId);
                    l.Lock();
                }
                // Only picks whose status is in this set (Reviewed, PartReviewed) and that have
                // some reviewed quantity are loaded by the filter below.
                var invailedStatus = new[] { OrderStatus.Reviewed, OrderStatus.PartReviewed };
                var processor = Unity.Resolve<ReviewProcessor>();
                var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
                List<shipping_pick_detail> picks = new List<shipping_pick_detail>();
                UnitOfWorkWrap.ProhibitCommit();
                preProcess?.Exceute();
                InitProcess(processor, new ShippingOrderReviewOptions
                {
                    IsKeepSurplusReviewQty = true
                });
                var skuIds = orderReviewSkuInfos.Select(s => s.SkuId).Distinct().ToList();
                shippingRelatedData.Fill(shippingOrderIds, picks: picks, pickFilter: n => n.REVIEWED_QTY > 0 && skuIds.Contains(n.SKU_ID) && invailedStatus.Contains(n.ORDER_STATUS_SC));
                foreach (var orderReviewSkuInfo in orderReviewSkuInfos)
                {
                    var reviewQty = orderReviewSkuInfo.ReviewQty;
                    var skuId = orderReviewSkuInfo.SkuId;
                    foreach (var items in picks.Where(w => w.SKU_ID == orderReviewSkuInfo.SkuId).GroupBy(n => n.SHIPPING_ORDER_ID))
                    {
                        shippingRelatedData.Register(items.Key);
                        // The full REVIEWED_QTY of each pick is cancelled first, so the new review
                        // starts from zero rather than from a difference.
                        processor.SetProcessData(items.ToDictionary(t => t, t => t.REVIEWED_QTY.GetValueOrDefault()));//被取消的复核数量
                        processor.Cancel(items.Key);    //复核取消必要操作
                        if (reviewQty == 0)  //终止再复核
                            continue;
                        var newProcess = processor.GenerateProcessData(items.ToList(), skuId, reviewQty);
                        // reviewQty is the amount of this SKU still to re-review, spread over
                        // orders in the order the groups come. For example, a request of 10 where
                        // the first order takes 6 leaves 4 for the next. Once it reaches 0, later
                        // orders are only cancelled.
                        reviewQty -= newProcess.Sum(s => s.Value);   //本次该sku未复核上的复核数量
                        CheckProcessDataExist(skuId, items.Key, newProcess);
                        processor.SetProcessData(newProcess);
                        processor.Exceute(items.Key);
                        pickAdditionalProcess?.Exceute(newProcess.Select(s => s.Key).ToList());
                    }
                }
                AppServiceCommon.Commit(this);
                AppServiceCommon.SendMessage(Unity);
            }
        }
        private static void CheckProcessDataExist(string skuId, string shippingOrderId, Dictionary<shipping_pick_detail, decimal> processData)
        {
            if (processData.IsEmpty())
            {
                throw new BusinessException(shippingOrderId + "," + string.Format(C.R("货品[{0}]不存在"), skuId) + C.R("或") + C.R("装箱数量大于拣货数量"));
            }
        }

        /// <summary>
        /// 合并与删除字段识别相同的数据
        /// </summary>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> MergePickInfos(List<ShippingPickDetailQueryDTO> pickInfos, List<string> fields)
        {
            // With no extra fields, rows are returned unmerged, not even grouped by SKU.
            if (fields.IsEmpty())
                return pickInfos;
            var outboundCommonMethod = Unity.Resolve<OutboundCommonMethod>();
            var returnPickDetails = new List<ShippingPickDetailQueryDTO>();
            // SKU, owner and EA unit are always part of the merge key, and the caller's fields are
            // added to them.
            var mergeFields = new List<string> { "SKU_ID", "OWNER_ID", "EA_UOM_ID" };
            mergeFields.AddRange(fields);

            foreach (var items in pickInfos.GroupBy(g => g.GenerateUniqueKey(mergeFields.ToArray())))
            {
                // The first row of each group is changed in place and returned, so the caller's
                // objects are modified. For example, picked quantities 3 and 5 become 8 on the
                // first row, and the status is recomputed from the summed quantities.
                var first = items.First();
                first.ALLOCATED_QTY = items.Sum(s => s.ALLOCATED_QTY);
                first.PICKED_QTY = items.Sum(s => s.PICKED_QTY);
                first.SHIPPED_QTY = items.Sum(s => s.SHIPPED_QTY);
                first.REVIEWED_QTY = items.Sum(s => s.REVIEWED_QTY);
                first.ORDER_STATUS_SC = outboundCommonMethod.GetShippingPickdetailStatus(first).ToString();
                returnPickDetails.Add(first);
            }
            return returnPickDetails;
        }

        private List<string> GetOuntReviewSettingGroupFields()
        {
            // The grouping always starts with SKU, owner and unit, and the user's review page pick
            // fields are appended.
            var group = new List<string> { "SKU_ID", "OWNER_ID", "UOM_ID" };
            var user = UserContext.GetLoginUser().UserID;
            var setting = Unity.Resolve<OutReviewWorkBenchSettingService>().GetReviewPageSetting(user);
            group.AddRange(setting.SettingPageConfig.PICK_FILED);
            return group;
        }

        #region 装箱单集中打印、单个装箱单实时打印
        private void ManuPackingPreSendMessage(OutReviewOrderIdInfo orderInfo)
        {
            var start = DateTime.Now;
            var whconfig = Unity.Resolve<WHConfigQueryDTO>();
            var tool = Unity.Resolve<MessageTool>();
            tool.RegisterStandardPreEventCode(StandardPreEventCode.OUT_PRE_CONTAINER_REVIEW_CHECK);
            tool.SendPreStandardBeginEventLog(new OutReviewOrderMessageDTO
            {
                WH_ID = whconfig.WH_ID,
                OrderId = orderInfo.OrderId,
                ShippingOrderId = orderInfo.ShippingOrderId
            }, orderInfo.OrderId, 30);
            // The log records, in seconds, how long the pre-event call took.
            LogEx.LogInfo(
                string.Format("调用前[{0}]执行耗时:{1}", StandardPreEventCode.OUT_PRE_CONTAINER_REVIEW_CHECK.GetDescription(),
                    (DateTime.Now - start).TotalSeconds));
        }

        #endregion

        /// <summary>
        /// 获取拣货单明晰数据
        /// </summary>
        /// <param name="picks"></param>
        public Dictionary<shipping_pick_detail, lot_attribute> GetLots(List<shipping_pick_detail> picks)
        {
            var cache = Unity.Resolve<CacheLotData>();
            var dics = new Dictionary<shipping_pick_detail, lot_attribute>();
            // All lots are loaded into the cache in one call before the per-pick lookup. A pick
            // passed twice makes Add throw.
            cache.Init(picks.Select(s => s.LOT));
            foreach (var item in picks)
            {
                dics.Add(item, cache.GetLot(item.LOT));
            }
            return dics;
        }

        #endregion

        #region 封箱
#if CANNOT_COMPILE // called by nothing; ShippingPackingServiceNew.SetCartonType/SetCarrierId/RecordWaybillNo exist nowhere
        public void SealPacking(string shippingPackingId, string cartonNo, OutReviewWayBillInfoRequestDTO wayBillInfo, 
            OutReviewWeightInfoRequestDTO weightInfo, string cartonType = null)
        {
            wayBillInfo = wayBillInfo ?? new OutReviewWayBillInfoRequestDTO();
            weightInfo = weightInfo ?? new OutReviewWeightInfoRequestDTO();
            var packingService = Unity.Resolve<ShippingPackingServiceNew>();

            // When no packing id is given, it is resolved from the carton number before the lock
            // is taken.
            if (string.IsNullOrEmpty(shippingPackingId))
            {
                shippingPackingId = packingService.GetShippingPackingIdByCartonNo(cartonNo);
            }
            using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("OutReviewSealPacking", cartonNo, null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                l.SetWhId(Unity.GetWhGid());
                l.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                SealPacking(shippingPackingId, cartonNo, wayBillInfo, weightInfo, cartonType, packingService);
                AppServiceCommon.Commit(this, () =>
                {
                    // The event log is sent on a separate task only after the commit has run.
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                });
            }
        }

        /// <summary>
        /// 封箱
        /// </summary>
        public void SealPacking(string cartonNo, OutReviewWayBillInfoRequestDTO wayBillInfo, OutReviewWeightInfoRequestDTO weightInfo, string cartonType = null)
        {
            wayBillInfo = wayBillInfo ?? new OutReviewWayBillInfoRequestDTO();
            weightInfo = weightInfo ?? new OutReviewWeightInfoRequestDTO();

            var packingService = Unity.Resolve<ShippingPackingServiceNew>();
            var weightService = Unity.Resolve<ShippingWeightService>();

            // The carton must exist before any lock is taken or any data is loaded.
            weightService.CheckHasCarton(cartonNo);
            var shippingPackingIds = weightService.GetShippingPackingIds(cartonNo);

            using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("OutReviewSealPacking", cartonNo, null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                l.SetWhId(Unity.GetWhGid());
                l.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                // Packings and their detail rows for this carton are loaded once for all packings.
                // Order data is loaded only when weighing.
                PrepareData(cartonNo, shippingPackingIds, weightInfo.IsWeight);
                var isGetWayBill = wayBillInfo.IsGetWayBill;            //最后一个才需要去截加密信息
                wayBillInfo.IsGetWayBill = false;
                // Only the last packing in the carton gets the caller's IsGetWayBill flag, so at
                // most one waybill is fetched per carton. The flag is written back onto the passed
                // object, which the caller sees after the call. If no packing ids are found, the
                // flag stays false.
                for (int i = 0; i < shippingPackingIds.Count; i++)
                {
                    var id = shippingPackingIds[i];
                    if (i == shippingPackingIds.Count - 1)
                    {
                        wayBillInfo.IsGetWayBill = isGetWayBill;
                    }
                    SealPacking(id, cartonNo, wayBillInfo, weightInfo, cartonType, packingService);
                }

                AppServiceCommon.Commit(this, () =>
                {
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                });
            }
        }
#endif

        private void PrepareData(string cartonNo, List<string> shippingPackingIds, bool isIncludeOrder)
        {
            var fillData = Unity.Resolve<IShippingPackingFillData>();
            var packings = new List<shipping_packing>();
            // Only detail rows of this carton are loaded, even if a packing spans several cartons.
            fillData.SetDetailFilter(n => n.CARTON_NO == cartonNo);
            fillData.Fill(shippingPackingIds, packings, new List<shipping_packing_detail>());
            // Order, process and process list data are needed only when a WeightProcessor will
            // run.
            if (isIncludeOrder)
            {
                var relateData = Unity.Resolve<CacheShippingOrderRelatedData>();
                var orderIds = packings.Select(n => n.SHIPPING_ORDER_ID).ToList();
                relateData.Fill(orderIds, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>());
            }
        }

#if CANNOT_COMPILE // called only by the SealPacking methods above (left out); ShippingPackingServiceNew.SetCartonType/SetCarrierId/RecordWaybillNo exist nowhere
        private void SealPacking(string shippingPackingId, string cartonNo,
            OutReviewWayBillInfoRequestDTO wayBillInfo, OutReviewWeightInfoRequestDTO weightInfo,
            string cartonType, ShippingPackingServiceNew packingService)
        {
            WayBillResponseDTO waybillResponse = null;
            packingService.Init(shippingPackingId);
            // The waybill is fetched before sealing so its number can be recorded on the packing
            // after Seal.
            if (wayBillInfo.IsGetWayBill)
            {
                var interfaceService = Unity.Resolve<IThreeCarrierInterfaceService>();
                InterfaceResponse = GetWayBill(packingService.Order?.SHIPPING_ORDER_ID, shippingPackingId, cartonNo, wayBillInfo, weightInfo);
                waybillResponse = interfaceService.ToWayBillResponse(InterfaceResponse);
            }
            packingService.SetCartonType(cartonType);
            packingService.SetCarrierId(wayBillInfo.CarrierId);
            packingService.Seal(cartonNo);
            Unity.Resolve<OutboundCommonMethod>().ShippingOrderOperationNew(packingService.Order.SHIPPING_ORDER_ID,
                string.Empty, "ReviewService_000002", "{1}[" + cartonNo + "]{2}",
                "WMS7BaseController_000107,OutboundInfoService_000380", Unity, null, null, null,
                "SHIPPING_ORDER", UnitOfWorkWrap);
            if (waybillResponse != null)
            {
                packingService.RecordWaybillNo(waybillResponse.WayBillNo);
            }
            if (weightInfo.IsWeight)
            {
                var weightService = Unity.Resolve<ShippingWeightService>();
                var processor = Unity.Resolve<WeightProcessor>();
                // Auto-commit is off, so the weight is written by the caller's single commit
                // together with the seal.
                processor.SetIsAutoCommit(false);
                processor.IsUsedNewUpdateOrder = true;
                weightService.Init(shippingPackingId);
                weightService.Weight(cartonNo, weightInfo);
                processor.Exceute(packingService.Order.SHIPPING_ORDER_ID);
            }
            // The extra hook runs once per packing, after sealing and weighing.
            additionalProcess?.Exceute(shippingPackingId);
        }
#endif

        #endregion

        #region 称重
        public void WeightCarton(string shippingPackingId, string cartonNo, OutReviewWeightInfoRequestDTO weightInfo)
        {
            var otherInfo = FunctionStatusProxyService.QuantumLockManagerProxy.GetOtherInfo("CartonNo", cartonNo);
            // The lock key is the packing id, and the carton number is passed as extra info.
            using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("OutReviewWeight", shippingPackingId, null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null, otherInfo))
            {
                l.SetWhId(Unity.GetWhGid());
                l.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                var weightService = Unity.Resolve<ShippingWeightService>();
                var processor = Unity.Resolve<WeightProcessor>();
                processor.SetIsAutoCommit(false);
                processor.IsUsedNewUpdateOrder = true;
                weightService.Init(shippingPackingId);
                weightService.Weight(cartonNo, weightInfo);
                // A single commit writes the weight and the order update together.
                processor.Exceute(weightService.Order.SHIPPING_ORDER_ID);
                AppServiceCommon.Commit(this);
            }
        }

        public void AdjuestCartonWeight(string shippingPackingId, string cartonNo, OutReviewWeightInfoRequestDTO weightInfo)  //称重
        {
            UnitOfWorkWrap.ProhibitCommit();
            var weightService = Unity.Resolve<ShippingWeightService>();
            weightService.Init(shippingPackingId);
            weightService.Adjuest(cartonNo, weightInfo);
            AppServiceCommon.Commit(this);
        }
        #endregion
        #region 优化称重
        /// <summary>
        /// 正常称重，根据称重表信息获取箱号
        /// </summary>
        /// <param name="cartonNo"></param>
        /// <param name="weightInfo"></param>
        public void WeightCarton(string cartonNo, OutReviewWeightInfoRequestDTO weightInfo)
        {
            using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("OutReviewWeight", cartonNo, null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                l.SetWhId(Unity.GetWhGid());
                l.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                var weightService = Unity.Resolve<ShippingWeightService>();
                var processor = Unity.Resolve<WeightProcessor>();
                var relatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
                var relatedPacking = Unity.Resolve<IShippingPackingRelatedData>();
                var fillPacking = Unity.Resolve<IShippingPackingFillData>();
                processor.SetIsAutoCommit(false);
                processor.IsUsedNewUpdateOrder = true;

                weightService.CheckHasCarton(cartonNo);
                var shippingPackingIds = weightService.GetShippingPackingIds(cartonNo);
                // Order data is included because the WeightProcessor runs for each packing.
                PrepareData(cartonNo, shippingPackingIds, true);

                foreach (var id in shippingPackingIds)
                {
                    // Registering the id makes the services read the packing data that was
                    // preloaded above.
                    relatedPacking.Register(id);//需要装箱数据，
                    weightService.Init(id);
                    weightService.Weight(cartonNo, weightInfo);
                    // The processor runs once per packing, so an order with several packings in
                    // the carton is processed several times.
                    processor.Exceute(weightService.Order.SHIPPING_ORDER_ID);
                }
                AppServiceCommon.Commit(this);
            }
        }

        /// <summary>
        /// 调整箱重
        /// </summary>
        /// <param name="cartonNo"></param>
        /// <param name="weightInfo"></param>
        public void AdjuestCartonWeight(string cartonNo, OutReviewWeightInfoRequestDTO weightInfo)
        {
            UnitOfWorkWrap.ProhibitCommit();
            var weightService = Unity.Resolve<ShippingWeightService>();
            var relatedPacking = Unity.Resolve<IShippingPackingRelatedData>();

            weightService.CheckHasCarton(cartonNo);
            var shippingPackingIds = weightService.GetShippingPackingIds(cartonNo);
            // No order data is loaded because adjusting does not run the WeightProcessor.
            PrepareData(cartonNo, shippingPackingIds, false);

            foreach (var id in shippingPackingIds)
            {
                relatedPacking.Register(id);//需要装箱数据，
                weightService.Init(id);
                weightService.Adjuest(cartonNo, weightInfo);
            }
            AppServiceCommon.Commit(this);
        }
        #endregion

        #region 裸体上架

        public void DiseaseUp(OutReviewDiseaseUpRequestDTO data)
        {
            using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("DiseaseUp", data.OrderIdInfo.ShippingOrderId, null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                l.SetWhId(Unity.GetWhGid());
                l.Lock();
                UnitOfWorkWrap.ProhibitCommit();

                var service = Unity.Resolve<DiseaseUpService>();
                var relatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
                relatedData.Register(data.OrderIdInfo.ShippingOrderId);
                service.SetProcessData(data);
                service.Init(relatedData, InitOptions());
                service.Excute();
                AppServiceCommon.Commit(this);
            }
        }
        #endregion

        #region 获取运单
        public CarrierInterfaceResponse GetWayBill(string shippingOrderId, string shippingPackingId, string cartonNo, OutReviewWayBillInfoRequestDTO wayBillInfo, OutReviewWeightInfoRequestDTO weightInfo)
        {
            // The carton weight sent to the carrier comes from the weighing input, not from the
            // stored packing.
            var param = new ThreeCarrierInterfaceDTO
            {
                SHIPPING_PACKING_ID = shippingPackingId,
                CARTON_NO = cartonNo,
                CARRIER_ID = wayBillInfo.CarrierId,
                SHIPPING_ORDER_ID = shippingOrderId,
                CARTON_WEIGHT = weightInfo.Weight,
                PRINT_ID = wayBillInfo.PrintId
            };
            var interfaceService = Unity.Resolve<IThreeCarrierInterfaceService>();
            interfaceService.SetParam(param);
            return interfaceService.GetWayBill();
        }
        #endregion

        #region 创建虚拟箱
#if CANNOT_COMPILE // called by nothing; ShippingPackingServiceNew.CreateVirtualPack exists nowhere
        public void CreateVirtualPack(OutReviewOrderIdInfo OrderIdInfo, string cartonType, string cartonNo)
        {
            UnitOfWorkWrap.ProhibitCommit();
            var packingService = Unity.Resolve<ShippingPackingServiceNew>();
            var operationMethod = Unity.Resolve<OutboundCommonMethod>();
            var dataProvide = Unity.Resolve<ILoadDataProvideManager>().CreateProvide(OrderIdInfo);
            packingService.SetLoadDataProvide(dataProvide);
            packingService.Init(OrderIdInfo.ShippingPackingId);

            packingService.CreateVirtualPack(cartonNo, cartonType);
            // The operation is logged with the same codes as sealing, with the carton number in
            // the message.
            operationMethod.ShippingOrderOperationNew(packingService.Order.SHIPPING_ORDER_ID,
                string.Empty, "ReviewService_000002", "{1}[" + cartonNo + "]{2}",
                "WMS7BaseController_000107,OutboundInfoService_000380", Unity, null, null, null,
                "SHIPPING_ORDER", UnitOfWorkWrap);
            AppServiceCommon.Commit(this);
        }
#endif
        #endregion

        #region 判断装箱是否是单件订单
        public object GetOrderIsSignleInWave(string waveId, string shippingOrderId)
        {
            // An order counts as single only if it has at most this many SKUs.
            int orderSkuCount = 1;
            var relatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            if (string.IsNullOrEmpty(waveId))
            {
                relatedData.Register(shippingOrderId);
                waveId = relatedData.GetOrder()?.WAVE_ID;
            }
            // The result is null when no wave can be found for the order.
            if (string.IsNullOrEmpty(waveId))
            {
                return null;
            }
            var waveData = Unity.Resolve<CacheWaveRelatedData>();
            waveData.Register(waveId);
            if (waveData.GetOrder() == null)
            {
                return null;
            }
            var waveTemplateData = Unity.Resolve<CacheWaveTemplateData>();
            waveTemplateData.Register(waveData.GetOrder().WAVE_TEMPLATE_ID);
            var waveTemplate = waveTemplateData.GetWaveTemplate();
            // The result is null unless the wave template is single-SKU.
            if (!waveTemplate.IsSignleSku())
            {
                return null;
            }

            decimal? totalQty = default(decimal?);
            if (!string.IsNullOrEmpty(shippingOrderId))
            {
                relatedData.Register(shippingOrderId);
                // The result is null when the order is missing or has more than one SKU.
                if (relatedData.GetOrder() == null || relatedData.GetOrder().SKU_COUNT > orderSkuCount)
                {
                    return null;
                }
                totalQty = relatedData.GetOrder().TOTAL_ORDER_QTY;
            }
            // IsSignle carries the template's comma-separated wave types as a list. TotalQty stays
            // null when only a wave id is given.
            return new { IsSignle = waveTemplate.WAVE_TYPE.Split(',').ToList(), TotalQty = totalQty };
        }

        #endregion

        #region 双推复核
#if CANNOT_COMPILE // called by nothing; GetProcessDatas exists nowhere
        public void DoubleReviewAsPossible(string shippingOrderId, List<decimal> lineIds, List<string> pickIds)
        {
            var reivewProc = Unity.Resolve<DoubleReviewProcessor>();
            var relatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            Unity.Resolve<CrudRepositoryBase>();
            // A null shippingOrderId matches picks of every order. Each order's picks are
            // processed separately, and one commit follows.
            foreach (var items in GetProcessDatas<shipping_pick_detail, shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == shippingOrderId || shippingOrderId == null,
                s => s, lineIds, pickIds).GroupBy(g => g.SHIPPING_ORDER_ID))
            {
                relatedData.Register(items.Key);
                reivewProc.SetRelatedData(relatedData);
                reivewProc.SetProcessData(items.ToList());
                reivewProc.Exceute();
            }
            AppServiceCommon.Commit(this);
        }
#endif
        #endregion
    }


}
