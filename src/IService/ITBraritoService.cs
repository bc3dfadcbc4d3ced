using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.TBrarito;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.CustomsDeclaration.TBrarito;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.CustomsDeclaration;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Receiving, picking, stock-up, sampling, SSCC and return operations for one retail customer.
    /// Several members take no arguments or return void and depend on state held by the
    /// implementing instance.
    /// </summary>
    public interface ITBraritoService
    {
        /// <summary>
        /// Stores options on the instance for the calls that follow, so set it before those calls
        /// rather than after.
        /// </summary>
        void SetTBraritoOptions(TBraritoOptions tbraritoOptions);

        /// <summary>
        /// Takes no arguments, so it can only act on state already held by the instance.
        /// </summary>
        void ShippingContainerMerge();

        /// <summary>
        /// 收货一件商品
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="skuId"></param>
        /// <param name="receivedQty"></param>
        /// <param name="invKey"></param>
        /// <param name="lpnOptions"></param>
        /// <param name="lot"></param>
        /// <returns></returns>
        List<string> LpnReceiving(List<string> receiptIds, string skuId, decimal receivedQty, InvKey invKey,
            ReceivingLpnOptions lpnOptions, LotAttributeDTO lot, Action<List<string>> callback);

        /// <summary>
        /// 是否全部收货
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        bool IsAllReceived(List<string> receiptIds, string skuId);

        /// <summary>
        /// 获取超收信息
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        List<ReceiptExceedInfoDTO> GetReceiptExceedInfos(List<string> receiptIds, string skuId);

        /// <summary>
        /// 获取拣货信息
        /// </summary>
        /// <param name="toLpnIds"></param>
        /// <param name="packLevels"></param>
        /// <returns></returns>
        object SearchShippingStockupLpnPickInfo(List<string> toLpnIds, List<string> packLevels, GoSkipSetting skipSetting);

        /// <summary>
        /// 加载没有推荐库位的信息
        /// </summary>
        /// <param name="toLpnId"></param>
        /// <param name="packLevels"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        object SearchShippingStockupLpnPickInfoWithoutLoc(string toLpnId, List<string> packLevels, string skuId);

        /// <summary>
        /// Acts on the same receipts and SKU pair that the receiving and notification members below
        /// take.
        /// </summary>
        void XDDistribute(List<string> receiptIds, string skuId);

        /// <summary>
        /// 通知
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="skuId"></param>
        void SendXDDistributeMessage(List<string> receiptIds, string skuId);

        /// <summary>
        /// 通知
        /// </summary>
        /// <param name="receiptIds"></param>
        void SendXDDistributeMessageByUncompleted(List<string> receiptIds);

        /// <summary>
        /// SSCC is a list here, while SSCCAllocate takes a single SSCC string for one receipt.
        /// </summary>
        void SendSSCCAllocateMessage(string receiptId, List<string> SSCC);

        /// <summary>
        /// Only the receipt id is passed; any further detail has to come from stored data or
        /// instance state.
        /// </summary>
        void SendReceivingMessage(string receiptId);
        /// <summary>
        /// Returns the detail rows that SamplingConfirm later receives back for the same shipping
        /// container.
        /// </summary>
        List<SamplingContainerDetailQueryDTO> SearchSamplingDetailInfo(string shippingContainerId);
#if CANNOT_COMPILE // nobody implements or calls it
        void SamplingConfirm(string shippingContainerId, List<SamplingContainerDetailDto> samplingDetailList);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        List<object> SearchShippingStockupToLpnLocUsages(List<string> toLpnIds);
#endif
        void StockupWholeLpnPick(string lpnId, string toLpnId);
        void StockupWholeLpnVLMPick(string lpnId, string toLpnId);
        /// <summary>
        /// Returns a bool, unlike the void pick members. The optional lot narrows the pick.
        /// </summary>
        bool StockupPick(ShippingStockupPickInfo pickInfo, decimal pickedQty, LotAttributeDTO lot);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Has the same signature as StockupPick, so callers choose between them by name only.
        /// </summary>
        bool StockupPickExten(ShippingStockupPickInfo pickInfo, decimal pickedQty, LotAttributeDTO lot);
#endif

        bool IsPickCarryOut(ShippingStockupPickInfo pickInfo);
        /// <summary>
        /// Takes no lot attributes, unlike StockupPick.
        /// </summary>
        bool StockupVLMPick(ShippingStockupPickInfo pickInfo, decimal pickedQty);

        /// <summary>
        /// Takes no quantity; the shortage is described by the pick info alone.
        /// </summary>
        void StockupShortagePick(ShippingStockupPickInfo pickInfo);

        void StockupWholeLpnShortagePick(string toLpnId, List<SkuLpnSettingUsedInfoDTO> skuLpnSettingUsedInfos);

        /// <summary>
        /// Stores container details for later operations on this instance.
        /// </summary>
        void SetContainerInfo(ShippingContainerEditDTO containerInfo);

        bool IsToLpnPickCompleted(string toLpnId);

        bool IsSampled(string toLpnId);


        /// <summary>
        /// Both the suggested and the actual putaway location are passed so the two can be compared
        /// or recorded.
        /// </summary>
        void PutawayConfirm(string lpnId, string suggestPTLoc, string actualPTLoc);

        /// <summary>
        /// The flag chooses between occupying and releasing the location for the owner and SKU
        /// pair.
        /// </summary>
        void OccupyFreeLoc(string currentLoc, string ownerId, string skuId, bool IsOccupy);
        SSCCReceiptInfo SeachSSCCReceiptInfo(string SSCC, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query);

        List<SSCCReceiptDetailInfo> GetSSCCReceiptDetails(string SSCC, string receiptId);

#if CANNOT_COMPILE // nobody implements or calls it
        List<SSCCOrderInfo> GetSSCCOrderInfos(string SSCC);
#endif

        /// <summary>
        /// Receives several SSCCs against one receipt and returns a list of ids.
        /// </summary>
        List<string> SSCCReceiving(List<string> SSCC, string receiptId);

        void SSCCAllocate(string receiptId,string SSCC);

        void SSCCPick(List<string> shippingOrderIds,List<string> SSCC, string shippingContainerId);

#if CANNOT_COMPILE // nobody implements or calls it
        void DelSowingResult(string CartonNo);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        void ShippingContainerPick(string containerId, List<SkuLpnSettingUsedInfoDTO> skuLpnSettingUsedInfos);
#endif

        /// <summary>
        /// Stores weights and the received quantity on the instance for a later receiving call.
        /// </summary>
        void SetWeightList(List<LpnReceivingWeightDTO> weightList, decimal receivedQty);

        /// <summary>
        /// Stores the unit id on the instance for later calls.
        /// </summary>
        void SetUomId(string uomId);

        List<string> GetLocationConvergeIds(string containerId);

        //分配拣货
#if CANNOT_COMPILE // nobody implements or calls it
        void YLAllocateAndPick(string shippingOrderId, decimal lineId, decimal allocateQty, string udf1);
#endif

        //分拣并装箱
#if CANNOT_COMPILE // nobody implements or calls it
        void PickAndAttachContainer(PickAndAttachContainerDto data);
#endif

        //拣一件商品
        void YLDetailPick(string shippingOrderId,List<YLPickDetailDTO> detailDTOs);

        /// <summary>
        /// Receives against one LPN using the detail lines given.
        /// </summary>
        void YLDcodReceiving(string lpnId, List<YLDcodReceivingDetailDTO> details);

        void StockupTotalPick(ShippingStockupPickInfo pickInfo, decimal pickedQty);

        /// <summary>
        /// Returns nothing, so an invalid LPN can only be signalled by throwing.
        /// </summary>
        void ValidateReturnReceiptLpnId(string lpnId);

        ReturnReceiptInfo GetReturnReceiptInfo(string lpnId, string caseId);

        void SaveReturnReceipt(List<ReturnReceiptDTO> returnReceipts);

        #region 按波次下电子标签

        /// <summary>
        /// 按波次查询出库单
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<string> SearchWaves(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Takes wave ids such as those returned by SearchWaves.
        /// </summary>
        void SynchronizationWaveStatus(List<string> ids);
#endif

        #endregion 按波次下电子标签

    }
}
