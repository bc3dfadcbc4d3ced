using Quantum.Framework;
using Quantum.Framework.Core.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.TBrarito;
using SCM.WMS7.DTO.CustomsDeclaration.TBrarito;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AutoMapMapping;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.MessageManger;
using SCM.WMS7.Service.Service;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Several members return nothing and take no data (ShippingContainerMerge), or only store a
    /// value for later calls (SetTBraritoOptions, SetWeightList, SetUomId), so calls on one
    /// instance depend on their order: make the Set calls before the operation they should affect.
    /// </summary>
    public interface ITBraritoService
    {
        /// <summary>
        /// The options passed here reach later members only through the instance, because no other
        /// member takes a TBraritoOptions.
        /// </summary>
        void SetTBraritoOptions(TBraritoOptions tbraritoOptions);

        /// <summary>
        /// Takes no arguments, so which containers it works on comes from state set earlier on the
        /// instance or from stored data.
        /// </summary>
        void ShippingContainerMerge();

        /// <summary>
        /// 收货上架（请确认收货前，收货明细中没有残箱）
        /// </summary>
        /// <param name="receiptIds">收货单号</param>
        /// <param name="skuId">货品id</param>
        /// <param name="receivedQty">收货数量</param>
        /// <param name="invKey"></param>
        /// <param name="lpnOptions"></param>
        /// <param name="lot"></param>
        /// <returns></returns>
        List<string> LpnReceiving(List<string> receiptIds, string skuId, decimal receivedQty, InvKey invKey, ReceivingLpnOptions lpnOptions, LotAttributeDTO lot, Action<List<string>> callback);

        /// <summary>
        /// 生成是否全部到货信息
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        bool IsAllReceived(List<string> receiptIds, string skuId);
        /// <summary>
        /// 到货超出信息
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        List<ReceiptExceedInfoDTO> GetReceiptExceedInfos(List<string> receiptIds, string skuId);
        /// <summary>
        /// 查找装箱清点信息
        /// </summary>
        /// <param name="toLpnIds">装箱单号, 多个订单合箱的情况可能会存在多个装箱单</param>
        /// <param name="packLevels">清点层级</param>
        /// <returns>
        /// shippingOrderId, loc,skuId,skuCode,ToLpnId,ShippingContainerId, GroupNumber,packLevel, packid, IsContainRepack, repackfullname, repackshortname 
        /// sumPickQty qc(分组),sumCheckQty, 扑货量sumRealPickQty，集货量sumDeliveryQty
        /// </returns>
        object SearchShippingStockupLpnPickInfo(List<string> toLpnIds, List<string> packLevels, GoSkipSetting skipSetting);

        /// <summary>
        /// 查找订单装箱清点信息 - 无库位信息
        /// </summary>
        /// <param name="toLpnId">装箱单号, 多个订单合箱的情况可能会存在多个装箱单</param>
        /// <param name="packLevels">清点层级, 入参：只传5层（这个是为了业务而自定义的层级）</param>
        /// <param name="skuId">货品Id</param>
        /// <returns></returns>
        object SearchShippingStockupLpnPickInfoWithoutLoc(string toLpnId, List<string> packLevels, string skuId);
        /// <summary>
        /// 外直配送
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="skuId"></param>
        void XDDistribute(List<string> receiptIds, string skuId);
        /// <summary>
        /// 发送外直配送消息到商品部
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="skuId"></param>
        void SendXDDistributeMessage(List<string> receiptIds, string skuId);
        /// <summary>
        /// 通过未完成收货发送外直配送消息到商品部
        /// </summary>
        /// <param name="receiptIds"></param>
        void SendXDDistributeMessageByUncompleted(List<string> receiptIds);
        /// <summary>
        /// 发送ssc配送下达取货消息
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="SSCC"></param>
        void SendSSCCAllocateMessage(string receiptId, List<string> SSCC);
        /// <summary>
        /// 发送收货完成消息
        /// </summary>
        /// <param name="receiptId"></param>
        void SendReceivingMessage(string receiptId);
        /// <summary>
        /// 获取抽样装箱明细及相关数据
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <returns></returns>
        List<SamplingContainerDetailQueryDTO> SearchSamplingDetailInfo(string shippingContainerId);
        /// <summary>
        /// 抽样装箱明细确认
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <param name="samplingDetailList"></param>
        void SamplingConfirm(string shippingContainerId, List<SamplingContainerDetailDto> samplingDetailList);

        /// <summary>
        /// The rows come back as object, so callers must know their shape; the compiler checks none
        /// of their fields.
        /// </summary>
        List<object> SearchShippingStockupToLpnLocUsages(List<string> toLpnIds);
        /// <summary>
        /// 原拆原用
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="toLpnId"></param>
        void StockupWholeLpnPick(string lpnId, string toLpnId);

        /// <summary>
        /// 原拆原用-VLM货位
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="toLpnId"></param>
        void StockupWholeLpnVLMPick(string lpnId, string toLpnId);

        /// <summary>
        /// 扑货
        /// </summary>
        /// <param name="pickInfo"></param>
        /// <param name="pickedQty"></param>
        /// <param name="lot"></param>
        /// <returns>是否容器已经满（假满）</returns>
        bool StockupPick(ShippingStockupPickInfo pickInfo, decimal pickedQty, LotAttributeDTO lot);

        /// <summary>
        /// 扑货-按整件拣货
        /// </summary>
        /// <param name="pickInfo"></param>
        /// <param name="pickedQty"></param>
        /// <param name="lot"></param>
        /// <returns></returns>
        bool StockupPickExten(ShippingStockupPickInfo pickInfo, decimal pickedQty, LotAttributeDTO lot);
        /// <summary>
        /// 是否已经拣满
        /// </summary>
        /// <param name="pickInfo"></param>
        /// <returns></returns>
        bool IsPickCarryOut(ShippingStockupPickInfo pickInfo);
        /// <summary>
        /// VLM扑货
        /// </summary>
        /// <param name="pickInfo"></param>
        /// <param name="pickedQty"></param>
        /// <returns>是否容器已经满（假满）</returns>
        bool StockupVLMPick(ShippingStockupPickInfo pickInfo, decimal pickedQty);
        /// <summary>
        /// 扑货缺货
        /// </summary>
        /// <param name="pickInfo"></param>
        void StockupShortagePick(ShippingStockupPickInfo pickInfo);
        /// <summary>
        /// 原拆原用 - 缺货
        /// </summary>
        /// <param name="toLpnId"></param>
        void StockupWholeLpnShortagePick(string toLpnId, List<SkuLpnSettingUsedInfoDTO> skuLpnSettingUsedInfos);
        /// <summary>
        /// 设置装箱信息容器信息
        /// </summary>
        /// <param name="containerInfo"></param>
        void SetContainerInfo(ShippingContainerEditDTO containerInfo);
        /// <summary>
        /// 判断装箱单是否戳件完成
        /// </summary>
        /// <param name="toLpnId"></param>
        /// <returns></returns>
        bool IsToLpnPickCompleted(string toLpnId);
        /// <summary>
        /// 判断是否抽样
        /// </summary>
        /// <param name="toLpnId"></param>
        bool IsSampled(string toLpnId);

        /// <summary>
        /// 上架确认
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="suggestPTLoc"></param>
        /// <param name="actualPTLoc"></param>
        void PutawayConfirm(string lpnId, string suggestPTLoc, string actualPTLoc);

        /// <summary>
        /// 设置为可分配库位
        /// </summary>
        /// <param name="currentLoc"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="IsOccupy">默认是库位放入（设置为不可分配）</param>
        void OccupyFreeLoc(string currentLoc, string ownerId, string skuId, bool IsOccupy);

        /// <summary>
        /// 查询SSCC收货信息
        /// </summary>
        /// <param name="SSCC"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        SSCCReceiptInfo SeachSSCCReceiptInfo(string SSCC, QueryModel query);
        /// <summary>
        /// 查询SSCC收货明细信息
        /// </summary>
        /// <param name="SSCC"></param>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        List<SSCCReceiptDetailInfo> GetSSCCReceiptDetails(string SSCC, string receiptId);
        /// <summary>
        /// 查询SSCC订单信息
        /// </summary>
        /// <param name="SSCC"></param>
        /// <returns></returns>
        List<SSCCOrderInfo> GetSSCCOrderInfos(string SSCC);
        /// <summary>
        /// 收了货位给出下一步盘装箱/盘暂存的信息
        /// </summary>
        /// <param name="SSCC"></param>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        List<string> SSCCReceiving(List<string> SSCC, string receiptId);
        /// <summary>
        /// 勾选货位再开始分配
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="SSCC"></param>
        void SSCCAllocate(string receiptId, string SSCC);

        /// <summary>
        /// 勾选货位开始拣货
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <param name="SSCC"></param>
        /// <param name="shippingContainerId"></param>
        void SSCCPick(List<string> shippingOrderIds, List<string> SSCC, string shippingContainerId);
        /// <summary>
        /// 删除拆箱结果
        /// </summary>
        /// <param name="CartonNo"></param>
        void DelSowingResult(string CartonNo);

        /// <summary>
        /// 整托按件拣货装箱
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="skuLpnSettingUsedInfos"></param>
        void ShippingContainerPick(string containerId, List<SkuLpnSettingUsedInfoDTO> skuLpnSettingUsedInfos);
        /// <summary>
        /// 设置备货任务的重量列表
        /// </summary>
        /// <param name="weightList"></param>
        /// <param name="receivedQty"></param>
        void SetWeightList(List<LpnReceivingWeightDTO> weightList, decimal receivedQty);
        /// <summary>
        /// 设置收货计量单位
        /// </summary>
        /// <param name="uomId"></param>
        void SetUomId(string uomId);

        /// <summary>
        /// 获取实际拣货的位置
        /// </summary>
        /// <param name="containerId"></param>
        /// <returns></returns>
        List<string> GetLocationConvergeIds(string containerId);
        /// <summary>
        /// 按照订单明细行分配拣货，如果超过正常分配数将会按照超过部分最近库存进行分配拣货
        /// 此功能天然依赖PDA一次只能扫描一个商品，且只会创建一个分配/拣货任务
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="lineId"></param>
        /// <param name="allocateQty"></param>
        /// <param name="udf1"></param>
        void YLAllocateAndPick(string shippingOrderId, decimal lineId, decimal allocateQty, string udf1);

        /// <summary>
        /// All inputs arrive in one DTO, so adding an input means changing
        /// PickAndAttachContainerDto rather than this signature.
        /// </summary>
        void PickAndAttachContainer(PickAndAttachContainerDto data);

        /// <summary>
        /// One shipping order id with many detail rows; every row in detailDTOs is handled against
        /// that same order.
        /// </summary>
        void YLDetailPick(string shippingOrderId, List<YLPickDetailDTO> detailDTOs);
        /// <summary>
        /// One lpnId with many detail rows; every row is received against that same lpnId.
        /// </summary>
        void YLDcodReceiving(string lpnId, List<YLDcodReceivingDetailDTO> details);

        /// <summary>
        /// Unlike StockupPick, this returns no "container full" flag and takes no lot attributes,
        /// so callers cannot learn from it whether the container filled up.
        /// </summary>
        void StockupTotalPick(ShippingStockupPickInfo pickInfo, decimal pickedQty);
        /// <summary>
        /// An explicit public modifier on an interface member is allowed from C# 8 on and changes
        /// nothing, because interface members are public by default.
        /// </summary>
        public void ValidateReturnReceiptLpnId(string lpnId);
        /// <summary>
        /// Both lpnId and caseId are passed, so one lpnId can yield different return receipt info
        /// for different case ids.
        /// </summary>
        public ReturnReceiptInfo GetReturnReceiptInfo(string lpnId, string caseId);
        public void SaveReturnReceipt(List<ReturnReceiptDTO> returnReceipts);

        /// <summary>
        /// Returns ids as plain strings, the same type SynchronizationWaveStatus accepts.
        /// </summary>
        public List<string> SearchWaves(SearchParameters search);
        /// <summary>
        /// Takes a list of ids; with an empty list there is nothing to synchronize.
        /// </summary>
        public void SynchronizationWaveStatus(List<string> ids);
    }
}
