/*
 * Reviews and packs a quantity of one SKU on a shipping order by whole cases: the quantity is
 * split into full cases of the SKU's case pack size plus a leftover. Two locks are taken, then the
 * work runs as a callback passed to OrderManualProcess. Inside it, a ReviewProcessor and a packing
 * service share one order cache. The review is executed once for the whole quantity. The leftover
 * is packed into the caller's carton. Each full case goes into a newly generated carton that is
 * sealed at once, and its number is collected in SealCartonNos. Call SetAdditionalProcess before
 * WholeCaseManualPacking if an extra step should run inside the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService.UomUnit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Model.CodeRule;
using SCM.WMS7.DTO.Model.Common;
using SCM.WMS7.DTO.Model.Inbound;
using SCM.WMS7.DTO.Model.Outbound.Common;
using SCM.WMS7.DTO.Model.Outbound.CustomsReport;
using SCM.WMS7.DTO.Model.Outbound.DP;
using SCM.WMS7.DTO.Model.Outbound.Logistics;
using SCM.WMS7.DTO.Model.Outbound.Packaging;
using SCM.WMS7.DTO.Model.Outbound.Pick;
using SCM.WMS7.DTO.Model.Outbound.Review;
using SCM.WMS7.DTO.Model.Sku;
using SCM.WMS7.DTO.Model.Stock;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Check;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.Machine;
using SCM.WMS7.Service.Common.MapperFactory;
using SCM.WMS7.Service.Common.Preprocess;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.InBound;
using SCM.WMS7.Service.IService.Outbound;
using SCM.WMS7.Service.IService.OutBound.CustomsReport;
using SCM.WMS7.Service.IService.OutBound.DP;
using SCM.WMS7.Service.IService.OutBound.Logistics;
using SCM.WMS7.Service.IService.OutBound.Pick;
using SCM.WMS7.Service.IService.OutBound.Review;
using SCM.WMS7.Service.IService.StockManagement;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.DPReview;
using SCM.WMS7.Service.Outbound.PDA;
using SCM.WMS7.Service.Outbound.Review;
using ReviewProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReviewProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    /// <summary>
    /// 出货单AppService
    /// </summary>
    public class AlreLiaShippingOrderAppService : ShippingOrderAppService
    {
        /// <summary>
        /// Carton numbers sealed by the latest WholeCaseManualPacking call. It is null until the
        /// first call and replaced with a new list at the start of each call.
        /// </summary>
        private List<string> sealCartonNos;
        /// <summary>
        /// Optional extra processor from SetAdditionalProcess. When it is not null, it runs inside
        /// the packing callback after auto-commit is disabled and before the review data is
        /// generated.
        /// </summary>
        private ICommandProcessor preProcess;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="unitOfWork"></param>
        /// <param name="unitOfWorkWrap"></param>
        public AlreLiaShippingOrderAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// 已封箱的箱ID集合
        /// </summary>
        public List<string> SealCartonNos
        {
            // Returns the same list instance the packing method fills, so callers see every carton
            // number it has added.
            get
            {
                return sealCartonNos;
            }
        }

        /// <summary>
        /// 设置先关联处理
        /// </summary>
        /// <param name="preProcess"></param>
        public void SetAdditionalProcess(ICommandProcessor preProcess)
        {
            this.preProcess = preProcess;
        }

        /// <summary>
        /// 整箱打包
        /// </summary>
        /// <param name="shippingOrderId">出货单ID</param>
        /// <param name="shippingPackingId">装箱ID</param>
        /// <param name="cartonNo">箱号</param>
        /// <param name="skuId">货品ID</param>
        /// <param name="reviewQty">装箱数量</param>
        /// <param name="options">单据配置</param>
        /// <param name="dataProvide">装箱所需数据</param>
        /// <param name="cartonType">箱型</param>
        /// <param name="serialNo">序列号</param>
        public void WholeCaseManualPacking(string shippingOrderId, string shippingPackingId, string cartonNo, string skuId, decimal reviewQty, ShippingOrderReviewOptions options, ILoadDataProvide dataProvide, string cartonType, string serialNo)
        {
            ManuPackingPreSendMessage(dataProvide);

            // 复核处理类
            ReviewProcessor processor = Unity.Resolve<ReviewProcessor>();

            // 关联缓存
            CacheShippingOrderRelatedData shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();

            // Reset before locking so SealCartonNos holds only cartons sealed by this call, even
            // if the call throws partway through the full-case loop.
            sealCartonNos = new List<string>();

            // The processor and, later, the packing service both use this same cache, so they work
            // from the same loaded order and pick details.
            processor.SetRelatedData(shippingRelatedData);
            // The first lock is keyed by the packing ID with the SKU as extra info. The second is
            // keyed by the packing ID with the carton number. Both are tied to the current
            // warehouse and taken before any order data is read.
            using (FunctionStatusProxyService.QuantumLockManagerProxy lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PackingReview", shippingPackingId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, otherInfoStr: FunctionStatusProxyService.QuantumLockManagerProxy.GetOtherInfo("WholeCaseManualPacking", skuId)))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                lockManager.Lock();
                using (FunctionStatusProxyService.QuantumLockManagerProxy lockManagerPackingReview = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PackingReview", shippingPackingId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, otherInfoStr:FunctionStatusProxyService.QuantumLockManagerProxy.GetOtherInfo("CartonNo", cartonNo)))
                {
                    lockManagerPackingReview.SetWhId(CommonMethod.GetWhGid(Unity));
                    lockManagerPackingReview.Lock();
                    OrderManualProcess(shippingOrderId, "装箱复核", processor, () =>
                    {
                        List<string> shippingOrderIds = new List<string>() { shippingOrderId };
                        int[] invailedStatus = new int[] { (int)CommonStatus.Cancelled, (int)CommonStatus.Closed };

                        // 先缓存Order，Detail数据
                        shippingRelatedData.Fill(shippingOrderIds, null, null, null, null, null, null, null, null, null, new List<shipping_pick_detail>(), null, null, n => n.PICKED_QTY > n.REVIEWED_QTY && !invailedStatus.Contains(n.ORDER_STATUS_SC), null, null, null, null, null);
                        shippingRelatedData.Register(shippingOrderId);

                        Dictionary<shipping_pick_detail, decimal> dictionary = null;

                        // 禁用自动提交，手动提交SQL
                        processor.IsUsedNewUpdateOrder = true;
                        processor.DisabledAutoCommit();

                        // Null when SetAdditionalProcess was never called, in which case nothing
                        // extra runs.
                        preProcess?.Exceute();

                        // 生成需要更新的数据。
                        if (dataProvide != null)
                        {
                            // With a data provider, the candidate pick details for the SKU come
                            // from it. Otherwise the processor finds them by order ID and SKU.
                            // Either way the result maps pick details to decimal quantities for
                            // reviewQty.
                            dictionary = processor.GenerateProcessData(dataProvide.GetPickDetails(skuId), reviewQty);
                        }
                        else
                        {
                            dictionary = processor.GenerateProcessData(shippingOrderId, skuId, reviewQty);
                        }

                        // An empty map means no pick detail could take reviewQty. The SKU is
                        // absent from the order or the quantity exceeds what was picked, and the
                        // message names both causes.
                        if (dictionary.Count == 0)
                        {
                            throw new BusinessException(shippingPackingId + "," + string.Format(C.R("货品[{0}]不存在"), skuId) + C.R("或") + C.R("装箱数量大于拣货数量"));
                        }

                        ShippingPackingServiceNew packingService = Unity.Resolve<ShippingPackingServiceNew>();
                        ISkuPackService packService = Unity.Resolve<ISkuPackService>();
                        // Pack settings are looked up for the cached order's owner and this SKU.
                        // The case-level pack's PACK_QTY sets the size of one full case.
                        packService.SetData(shippingRelatedData.GetOrder().OWNER_ID, skuId);

                        if (packService.CasePack == null)
                        {
                            throw new BusinessException(shippingPackingId + "," + string.Format(C.R("货品[{0}]包装[{1}]"), skuId, packService.PackId) + C.R("未维护箱级数量,不能整箱复核") + "!");
                        }

                        // 禁止自动提交
                        UnitOfWorkWrap.ProhibitCommit();

                        // Example: reviewQty 25 with PACK_QTY 10 gives quotient 2 and remainder 5.
                        // So 5 units go into the caller's carton, and two generated cartons of 10
                        // each are packed and sealed.
                        decimal quotient = Math.Floor(reviewQty / packService.CasePack.PACK_QTY.GetValueOrDefault());
                        decimal remainder = reviewQty % packService.CasePack.PACK_QTY.GetValueOrDefault();

                        // The review runs once for the whole reviewQty before any packing. Packing
                        // then uses the processor's ProcessDetail and ReviewOptions produced by
                        // that run.
                        processor.SetProcessData(dictionary);
                        processor.SetLoadDataProvide(dataProvide);
                        // 执行
                        processor.Exceute(shippingOrderId);

                        // Same data provider and cache as the review processor, so packing sees
                        // the rows the review just updated.
                        packingService.SetLoadDataProvide(dataProvide);
                        packingService.SetRelatedData(shippingRelatedData);
                        packingService.SetOptions(processor.ReviewOptions);
                        // Only the part smaller than one case goes into the caller's cartonNo, and
                        // that carton is not sealed here. When reviewQty is an exact multiple of
                        // the case size, nothing is packed into it.
                        if (remainder > 0)
                        {
                            packingService.Init(shippingPackingId);
                            // 打包
                            packingService.Packing(skuId, cartonNo, remainder, processor.ProcessDetail, cartonType);
                        }

                        // Init is re-run with the packing ID before each carton, as for the
                        // remainder. Each full case then gets a freshly generated carton number.
                        for (int i = 0; i < quotient; i++)
                        {
                            packingService.Init(shippingPackingId);
                            var itemCartonNo = packingService.GenerateCartonNo();
                            // 打包
                            packingService.Packing(skuId, itemCartonNo, packService.CasePack.PACK_QTY.GetValueOrDefault(), processor.ProcessDetail, cartonType);
                            // Full cases are sealed immediately, unlike the remainder carton.
                            packingService.Seal(itemCartonNo);

                            // Logs an operation on the shipping order whose text embeds the sealed
                            // carton number.
                            Unity.Resolve<OutboundCommonMethod>().ShippingOrderOperationNew(packingService.Order.SHIPPING_ORDER_ID, string.Empty, "ReviewService_000002", "{1}[" + itemCartonNo + "]{2}", "WMS7BaseController_000107,OutboundInfoService_000380", Unity, null, null, null, "SHIPPING_ORDER", UnitOfWorkWrap);
                            this.sealCartonNos.Add(itemCartonNo);
                        }
                    }, skuId, null, () => options ?? new ShippingOrderReviewOptions());
                }
            }
        }
    }
}
