/*
 * Handles three warehouse tasks: receiving goods onto LPNs, finding receipt lines received beyond
 * their expected quantity, and looking up stock-up pick information for shipping pallets.
 * LpnReceiving configures a receiving processor and locks every listed receipt. It receives under
 * those locks, then hands the new LPN ids to a scoped background task that builds putaway tasks
 * and calls an optional print callback. Both stock-up lookups start from
 * SearchShippingStockupLpnPickInfos. One picks a single entry through the skip setting and adds
 * container, SKU and pack data to it; the other folds all entries' quantities into the first.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum;
using Quantum.Applications.SmlServer.Smlserver;
using Quantum.Applications.SmlServer.Smlserver.Base;
using Quantum.Extensions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CachedProvider;
using Quantum.FrameWorkCore.EasyInformation;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.DistributeOnlyFilterDetail;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.Processor.Inbound;
using SCM.WMS7.Service.CustomsDeclaration.TBrarito;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 服务类
    /// </summary>
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
        #region 收货

        /// <summary>
        /// 按LPN收货
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="skuId"></param>
        /// <param name="receivedQty"></param>
        /// <param name="invKey"></param>
        /// <param name="lpnOptions"></param>
        /// <returns></returns>
        public List<string> LpnReceiving(List<string> receiptIds, string skuId, decimal receivedQty, InvKey invKey,
            ReceivingLpnOptions lpnOptions, LotAttributeDTO lot, Action<List<string>> printCallback)
        {
            CheckReceivedQty(receivedQty);

            var processor = _unity.Resolve<IReceivingProcessor>();
            sku sku = null;
            if (receiptIds != null && receiptIds.Count > 0)
            {
                // Only the first receipt's owner is used to resolve the SKU; sku stays null when
                // no receipt ids are given or that receipt is not found.
                var receiptId = receiptIds.First();
                var receipt = _repo.Get<receipt>(n => n.RECEIPT_ID == receiptId, false);
                if (receipt != null)
                {
                    sku = _cacheOwnerInfo.GetSku(receipt.OWNER_ID, skuId);
                }
            }

            if (lpnOptions == null)
            {
                lpnOptions = new ReceivingLpnOptions();
            }

            // These settings replace whatever the caller set: LPNs are grouped by LOT_ATTR01 only
            // and created directly, with a customized function built from the possibly null SKU.
            lpnOptions.GroupLotFields = new List<string>() { "LOT_ATTR01" };
            lpnOptions.IsDirectCreate = true;
            lpnOptions.CustomizedFunc = SetLpnType(sku);
            processor.SetLpnOptions(lpnOptions);
            // The processor is told not to run its follow-up flow on its own; the scoped task
            // below calls DoNextAutoExecFlowSync on a processor resolved from the task's context.
            processor.IsManualDoNextAutoExecFlow = true;


            // The lock is named "Receiving", keyed by the SKU and retried once; disposing it at
            // the end of the using block releases it after receiving finishes.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", null, null,
                       FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                foreach (var receiptId in receiptIds)
                {
                    // The same lock manager is re-initialised for each receipt and locked, so
                    // every receipt is locked before any quantity is received.
                    lockManager.Init(receiptId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId);
                    lockManager.Lock();
                }

                // Weight list and unit of measure come from instance fields of this service, so
                // they must be set before this call.
                processor.SetWeightList(_weightList);
                processor.SetUomId(_uomId);
                // Receives into the LPN and location given in invKey, with an empty
                // distribute-only filter list.
                processor.ReceivingMultiPOAndLot(receiptIds, skuId, lot, invKey.LPN_ID, invKey.LOC,
                    receivedQty, new DistributeOnlyFilterDetailManager(new List<IDistributeOnlyFilterDetail>()));
            }


            //卡漏键批次生成动作生成上架任务
            TaskContextWithWh taskCotent = new TaskContextWithWh(_unity);
            //收货后异步批次上架建议，但是需要保存context
            ScopedTask.Run(
                (IWmsWorkContext taskUnity, List<string> lpnIds) =>
                {
                    // Restores the warehouse context captured on the calling thread, which the
                    // background task would otherwise lack.
                    taskCotent.SetTaskContext();
                    FourLpnGenreatePutawayTaskProcess newProcessor =
                        taskUnity.Resolve<FourLpnGenreatePutawayTaskProcess>();
                    IReceivingProcessor taskProcessor = taskUnity.Resolve<IReceivingProcessor>();
                    taskProcessor.SetCustomizeNextFlowGenreatePutawayTaskProcess(newProcessor);
                    taskProcessor.DoNextAutoExecFlowSync();
                    //加调小票打印回调
                    if (printCallback != null)
                    {
                        // Runs only after putaway task generation completes, and receives the same
                        // LPN ids passed to the task.
                        printCallback(lpnIds);
                    }
                },
                processor.LpnIds);
            // Returns as soon as receiving is done; putaway generation and printing may still be
            // running.
            return processor.LpnIds;
        }



        #endregion

        #region 获取收货超过预期的单据

        /// <summary>
        /// 获取收货超过预期的单据
        /// </summary>
        /// <param name="receiptIds">单据代码</param>
        /// <param name="skuId">商品代码</param>
        /// <returns></returns>
        public List<ReceiptExceedInfoDTO> GetReceiptExceedInfos(List<string> receiptIds, string skuId)
        {
            // Filtered in the database: only lines of the given receipts and SKU whose received
            // quantity is above the expected quantity.
            var details = _repo.GetQueryableByQuery<receipt_detail>(n => receiptIds.Contains(n.RECEIPT_ID) &&
                                                                         n.SKU_ID == skuId &&
                                                                         n.RECEIVED_QTY > n.EXPECTED_QTY, false);

            // ToList loads the projected rows so grouping and summing happen in memory.
            return details.Select(n => new ReceiptExceedInfoDTO
                {
                    RECEIPT_ID = n.RECEIPT_ID,
                    EXTERNAL_RECEIPT_ID = n.EXTERNAL_RECEIPT_ID,
                    SKU_ID = n.SKU_ID,
                    PACK_ID = n.PACK_ID,
                    UOM_ID = n.UOM_ID,
                    PACK_QTY = n.PACK_QTY,
                    EXCEED_QTY = n.RECEIVED_QTY - n.EXPECTED_QTY
                }).ToList()
                .GroupBy(n => new { n.RECEIPT_ID, n.EXTERNAL_RECEIPT_ID, n.SKU_ID })
                .Select(n =>
                {
                    // Pack, UOM and pack quantity come from the first line of each group; for
                    // example two lines of one receipt exceeding by 3 and 2 give EXCEED_QTY 5.
                    var detail = n.First();
                    return new ReceiptExceedInfoDTO()
                    {
                        RECEIPT_ID = n.Key.RECEIPT_ID,
                        EXTERNAL_RECEIPT_ID = n.Key.EXTERNAL_RECEIPT_ID,
                        SKU_ID = n.Key.SKU_ID,
                        PACK_ID = detail.PACK_ID,
                        UOM_ID = detail.UOM_ID,
                        PACK_QTY = detail.PACK_QTY,
                        EXCEED_QTY = n.Sum(m => m.EXCEED_QTY)
                    };
                }).ToList();
        }

        #endregion

        #region 获取缺货拣货单信息

        /// <summary>
        /// 获取缺货拣货单信息
        /// </summary>
        /// <param name="toLpnIds">托盘号</param>
        /// <param name="packLevels">拣货层级</param>
        /// <param name="skipSetting">跳过设置信息</param>
        /// <returns></returns>
        public object SearchShippingStockupLpnPickInfo(List<string> toLpnIds, List<string> packLevels, GoSkipSetting skipSetting)
        {
            // No SKU filter argument is passed here, unlike the whole-pallet variant.
            List<ShippingStockupLpnPickInfo> stockupLpnPickInfos = SearchShippingStockupLpnPickInfos(toLpnIds, packLevels, null);
            
            // Callers get null rather than an empty object when no pick information exists.
            if (stockupLpnPickInfos.Count == 0)
                return null;

            // The skip setting selects which entry to show; an index outside the list gives null
            // at the next step.
            int skipIndex = new GoSkipProcessor<ShippingStockupLpnPickInfo>().CalcSkipIndex(stockupLpnPickInfos, skipSetting);
            var stockup = skipIndex >= 0 && skipIndex < stockupLpnPickInfos.Count ? stockupLpnPickInfos[skipIndex] : null;

            if (stockup != null)
            {
                // Container is an anonymous object with id, customer name and converge location,
                // or null when no shipping container matches the pallet id.
                stockup.Container =
                    _repo.GetQueryableByQuery<shipping_container>(n => n.SHIPPING_CONTAINER_ID == stockup.TO_LPN_ID, false)
                        .Select(n => new
                        {
                            n.SHIPPING_CONTAINER_ID,
                            n.CUSTOMER_NAME,
                            n.LOC_CONVERGE
                        }).FirstOrDefault();

                // SKU_UDF10 stays null when the owner and SKU have no udf row.
                stockup.SKU_UDF10 = _repo
                                        .GetQueryableByQuery<sku_udf>(n =>
                                            n.OWNER_ID == stockup.OWNER_ID && n.SKU_ID == stockup.SKU_ID, false)
                                        .Select(n => n.SKU_UDF10).FirstOrDefault();

                // Only pack levels with a positive quantity are mapped into the pack detail list.
                var packId = _repo.GetQueryableByQuery<pack_detail>(s => s.PACK_ID == stockup.PACK_ID && s.PACK_QTY > 0, false).ToList();
                stockup.PackDetailList = WmsAutoMapper.Mapper.Map<List<pack_detail>, List<packDetailInfo>>(packId);


               
                   var   skuRule = _repo.Get<sku_rule>(s =>
                       s.OWNER_ID == stockup.OWNER_ID && s.SKU_ID == stockup.SKU_ID, false);
                   if (skuRule != null)
                   {
                       // IS_WEIGHTED keeps its existing value when no SKU rule exists.
                       stockup.IS_WEIGHTED = skuRule.IS_WEIGHTED;
                   }
                   
            }
          

            return stockup;
        }

        /// <summary>
        /// 获取缺货拣货单信息(整托出)
        /// </summary>
        /// <param name="toLpnId">托盘号</param>
        /// <param name="packLevels">拣货层级</param>
        /// <param name="skuId">商品编码</param>
        /// <returns></returns>
        public object SearchShippingStockupLpnPickInfoWithoutLoc(string toLpnId, List<string> packLevels, string skuId)
        {
            // The single pallet id is wrapped in a list and the SKU narrows the search.
            var lpnPickInfos = SearchShippingStockupLpnPickInfos(new List<string>() { toLpnId }, packLevels, skuId);
            if (lpnPickInfos.Count == 0)
                return null;
            // The first entry supplies every field except the two quantities, which become totals
            // over all entries; for example stock-up quantities 4 and 6 give 10.
            var lpnPickInfo = lpnPickInfos.First();
            lpnPickInfo.STOCKUP_QTY = lpnPickInfos.Sum(n => n.STOCKUP_QTY);
            lpnPickInfo.PICKED_QTY = lpnPickInfos.Sum(n => n.PICKED_QTY);
            return lpnPickInfo;
        }

        #endregion
    }
}
