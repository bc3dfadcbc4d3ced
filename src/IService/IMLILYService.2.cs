/*
 * Declares the IMLILYService contract for receiving, shipping orders, inventory updates, wave and
 * stock-up picking, carton numbers and replenishment. Many members are setters or get/set
 * properties, and others such as ExecuteReceiving, WaveTogetherPick, TaskPick and
 * SearchPickTaskDetails take few or no arguments. Their only other input from this interface is
 * the state set earlier on the same instance, so callers must use one instance and make the setter
 * calls first. Batch operations often report outcomes as lists of SyncResult.
 */
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Base.Scheduler;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.WMS7.Interfaces.Scheduler;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.DTO.CustomsDeclaration.Prilalix;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.DTO.Api.MIVETRO;
using System.Collections.Generic;
using System;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 服务接口
    /// </summary>
    public interface IMLILYService
    {
        /// <summary>
        /// Stores the receiving type on the instance, where later parameterless calls such as
        /// ExecuteReceiving can read it, since the interface passes them nothing else.
        /// </summary>
        void SetRecevingType(string type);

        /// <summary>
        /// Looks up receipt data with a suggested location for one LPN string; GetDatasSuggestLoc2
        /// has the same signature, so the method name a caller picks decides which lookup runs.
        /// </summary>
        ReceiptSearchSuggestLoc GetDatasSuggestLoc(string lpn);
        void SetReceivingDatas(List<ReceiptUdfDetailDTO> datas);
        /// <summary>
        /// ExecuteReceiving and ExecuteSubmitReceiving have no parameters and return nothing. Their
        /// only inputs from this interface are values set earlier on the same instance, such as
        /// through SetReceivingDatas, and failures can surface only as exceptions.
        /// </summary>
        void ExecuteReceiving();
        void ExecuteSubmitReceiving();

        List<MIVETROReceivingPrintSumDTO> ReceivingPrintDatas();
        /// <summary>
        /// Both parameters default to null, so BatchReceivingSubmit() passes null for each; C#
        /// takes these defaults from the static type of the call, so a call through the
        /// implementing class uses that class's defaults instead.
        /// </summary>
        void BatchReceivingSubmit(List<string> guids = null, string methodName = null);

        /// <summary>
        /// Returns object, so callers must cast or inspect the result; its shape is fixed by the
        /// implementation, not by this signature.
        /// </summary>
        object ReceivingCodeDisk(ReceivingPalletizedDTO palletizedDTO);

        void BatchSaveReceipts(List<ReceiptEditDTO> datas);
        /// <summary>
        /// Calling SetIsBom() with no argument passes false, the same as SetIsBom(false).
        /// </summary>
        void SetIsBom(bool IsBom = false);

        void BatchSaveShippingOrders(List<ShippingOrderEditDTO> datas);

        void QCUpdateReceivingDetails(List<MIVETROReveivingUpdateDTO> datas);
        void QCUpdateReceivingDetails2(List<MIVETROReveivingUpdateDTO> datas);

        /// <summary>
        /// isUpdateLotAttr is false unless passed, so every existing caller that omits it gets the
        /// false behaviour.
        /// </summary>
        void UpdateReceivingDatas(List<ReceiptDetailHistoryEditDTO> datas, bool isUpdateLotAttr = false);

        /// <summary>
        /// Both flags default to false; to set only IsCloseDetail, pass it by name (IsCloseDetail:
        /// true), since a positional call must supply IsLogMainFail first.
        /// </summary>
        void UpdateShippingDatas(List<ShippingDetailHistoryEditDTO> datas, bool IsLogMainFail = false, bool IsCloseDetail = false);

        void SetIsExceedReceiving(bool isExceedReceiving);
        /// <summary>
        /// QRReceiving takes one source and one target ReceiptDetailEditDTO rather than a list, so
        /// each call handles a single from/to pair; SetIsExceedReceiving above is the interface's
        /// only way to change the exceed-receiving flag.
        /// </summary>
        void QRReceiving(ReceiptDetailEditDTO fromDetail, ReceiptDetailEditDTO toDetail);


        /// <summary>
        /// Takes the generic SearchParameters and returns MIVETRO-specific receipt detail rows.
        /// </summary>
        List<MIVETROReceiptDetailDTO> SearchReceiptDetail(SearchParameters search);
        //提供MLILY中台调用
        void UpdateInvOtransferDatas(List<InvOtransferEditDTO> datas);
        void UpdateInvMoveDatas(List<InvMoveEditDTO> datas);
        void UpdateInvTransferDatas(List<InvTransferEditDTO> datas);
        void UpdateShippingOrder(List<ShippingOrderEditDTO> datas);
        void UpdateInvHold(List<InvHoldEditDTO> datas);
        /// <summary>
        /// BatchCloseReceiptDetails and BatchCloseShippingOrderDetails take the same DTO types as
        /// UpdateReceiptDetails and UpdateShippingOrderDetails below, so the method name, not the
        /// data shape, chooses the operation.
        /// </summary>
        void BatchCloseReceiptDetails(List<ReceiptDetailEditDTO> datas);
        void BatchCloseShippingOrderDetails(List<ShippingOrderDetailEditDTO> datas);
        /// <summary>
        /// Takes lot identifiers as plain strings and returns ApiLotPackDetail rows.
        /// </summary>
        List<ApiLotPackDetail> MIVETROGetSkuPackDetail(List<string> lots);
        void UpdateReceiptDetails(List<ReceiptDetailEditDTO> datas);
        void UpdateShippingOrderDetails(List<ShippingOrderDetailEditDTO> datas);
        void UpdateReceiptOrder(List<ReceiptEditDTO> datas);

        /// <summary>
        /// Both return SyncResult lists instead of void, so callers read outcomes from the returned
        /// results as well as from exceptions.
        /// </summary>
        List<SyncResult> UnCancelReceiptDetail(List<ReceiptDetailEditDTO> receiptDetail);
        List<SyncResult> ReceiptLpnAddOrDelete(List<MIVETROReceiptDetailLpnEditDTO> lpnlist);

        /// <summary>
        /// 接口信息配置
        /// </summary>
        void SetMivetroServiceOptions(MivetroServiceOptions mivetroServiceOptions);

        /// <summary>
        /// 波次汇总拣货-查询波次
        /// </summary>
        List<WaveTogetherPickQueryDTO> GetWaveList(SearchParameters searchParameters);

        /// <summary>
        /// 波次汇总拣货-生成任务
        /// </summary>
        void WaveTogetherPick();

        /// <summary>
        /// 波次详情
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<WavePickTaskDetailQueryDTO> GetWavePickTaskDetail(SearchParameters searchParameters);

        /// <summary>
        /// 波次任务指派
        /// </summary>
        void AssignWavePickTasksByTaskIds(List<string> wavePickTaskIdList);

        /// <summary>
        /// 是否带初始化时携带的用户身份校验
        /// </summary>
        bool IsUseUserAuth { get; set; }
        /// <summary>
        /// IsBatchPick is a settable instance flag like IsUseUserAuth above; its value stays on the
        /// instance for later calls made through it.
        /// </summary>
        bool IsBatchPick { get; set; }

        /// <summary>
        /// 查询波散任务详情
        /// </summary>
        /// <returns></returns>
        List<WavePickTaskDetailQueryDTO> SearchPickTaskDetails();

        /// <summary>
        /// 设置箱号
        /// </summary>
        /// <param name="cartonNo"></param>
        void SetCatonNo(string cartonNo);

        /// <summary>
        /// SetTaskData is overloaded: this one takes a task id, the next one takes a loaded
        /// wave_pick_task. isReset defaults to true in both, so passing false explicitly is the
        /// only way to get the other path.
        /// </summary>
        void SetTaskData(string taskId, bool isReset = true);
        void SetTaskData(wave_pick_task data, bool isReset = true);
        /// <summary>
        /// TaskPick receives only a quantity; the task it applies to can come only from an earlier
        /// SetTaskData call on this instance, as the interface gives it nothing else.
        /// </summary>
        void TaskPick(decimal pickQty);

        /// <summary>
        /// 波散自动分配
        /// </summary>
        /// <returns></returns>
        Tuple<int, int, List<string>, string> WavePickTaskDetailsAutoAllocated();
        /// <summary>
        /// Takes a QueryModel and returns nothing, so it can affect later task-detail queries such
        /// as the parameterless SearchPickTaskDetails only through instance state.
        /// </summary>
        void SetTaskDetailFilters(QueryModel query);

        /// <summary>
        /// Has no parameters, so the SKU and task it checks come from state set earlier on the
        /// instance.
        /// </summary>
        bool CheckSkuPickComplete();
        /// <summary>
        /// 获取箱号
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="carrierId"></param>
        /// <param name="isNew"></param>
        /// <returns></returns>
        string GetCartonNo(string orderId, string carrierId, string isNew = null, string pickTaskType = "");

        /// <summary>
        /// 更新拣货信息
        /// </summary>
        /// <param name="dto"></param>
        void UpdatePackingDetailUdf(ShippingPackingDetailEditDTO dto);

        /// <summary>
        /// 波散自动拣货 
        /// </summary>
        /// <returns></returns>
        List<SyncResult> WavePickTaskDetailsAutoPicked();
        
        /// <summary>
        /// 波散自动生成包装单
        /// </summary>
        void AutoGenerateShippingPacking();

        /// <summary>
        /// MoveByLpn and MovePrintDatas take the same InvMoveEditDTO; the print method returns the
        /// same type as ReceivingPrintDatas.
        /// </summary>
        void MoveByLpn(InvMoveEditDTO moveDto);

        List<MIVETROReceivingPrintSumDTO> MovePrintDatas(InvMoveEditDTO moveDto);

        string GetSuggestLocBySku(string receipt_id, string line_id, string sku_id);

        /// <summary>
        /// type, LOT_ATTR01 and LOT_ATTR02 here, like the three strings of GetFreeLoc, are all
        /// plain strings, so swapped arguments compile without error; named arguments make the
        /// order explicit.
        /// </summary>
        List<VInvLotLocLpnCaseQueryDTO> GetInvByLpn(string SKU_ID, string type, string LOT_ATTR01, string LOT_ATTR02);

        List<string> GetFreeLoc(string LOC_GROUP, string ZONE_ID, string ROW);
        /// <summary>
        /// Takes a BaseInfoService instance as an argument, so the caller supplies that dependency
        /// on each call; the result is a string.
        /// </summary>
        string BatchReceivingBycase(BaseInfoService baseInfoService, string case_id, string lpn_id, string loc);

        /// <summary>
        /// isAllocated and isConfirmed have no defaults, so every caller must state both;
        /// CreateInvTransfer(list, true, false) and CreateInvTransfer(list, false, true) compile
        /// alike.
        /// </summary>
        List<SyncResult> CreateInvTransfer(List<InvTransferEditDTO> invTransfers, bool isAllocated, bool isConfirmed);

        /// <summary>
        /// 获取备货拣货需要拣货的数量
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        MIVETROWavePickShowQtyDTO GetWavePickShowQty(MIVETROWavePickSearchDTO data);

        /// <summary>
        /// 获取备货拣货调拨品质的数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        List<MIVETROWavePickBorrowInfoDTO> GetWavePickBorrowInfo(MIVETROWavePickSearchDTO data);
        /// <summary>
        /// WavePickBorrow and StockupPick return void; CheckOverPick and CheckPickDataToStep take
        /// the same WaveStockupPickSubmitDTO as StockupPick, so a caller can run those checks on a
        /// submission separately from StockupPick.
        /// </summary>
        void WavePickBorrow(MIVETROWavePickBorrowDTO data);
        void StockupPick(WaveStockupPickSubmitDTO pick);

        /// <summary>
        /// Returns a single SyncResult for one submission, unlike the list-returning batch members.
        /// </summary>
        SyncResult CheckOverPick(WaveStockupPickSubmitDTO pick);

        /// <summary>
        /// 检查拣货类型调整到理货
        /// </summary>
        /// <param name="pick"></param>
        /// <returns></returns>
        string CheckPickDataToStep(WaveStockupPickSubmitDTO pick);

        /// <summary>
        /// Uses the same submit DTO as input for building print data.
        /// </summary>
        MIVETROWavePickPrintInfoDTO GetWavePickPrintData(WaveStockupPickSubmitDTO data);
        
        void UpdatePalletizedQty(ReceiptDetailLpnEditDTO data);


        List<MIVETROSkuInvSumDTO> GetSkuInvSumData(string skuId, PageInfo page);

        /// <summary>
        /// Takes no arguments, so the receiving data it checks can come only from state set on the
        /// instance, such as through SetReceivingDatas.
        /// </summary>
        List<SyncResult> OverReceivingCheck();
        /// <summary>
        /// Has the same signature as UpdatePalletizedQty above; callers choose the variant by name.
        /// </summary>
        void RfUpdatePalletizedQty(ReceiptDetailLpnEditDTO data);

        ReceiptSearchSuggestLoc GetDatasSuggestLoc2(string lpn);

        /// <summary>
        /// Returns a string rather than a bool, so its result is a value to inspect, not only a
        /// pass/fail flag.
        /// </summary>
        string MoveLpnCheck(string loc, string lpn,string tolpn);
        /// <summary>
        /// 批量保存按件收货
        /// </summary>
        /// <param name="receiptDetailLpnEditDTOs"></param>
        /// <returns></returns>
        List<SyncResult> BatchSaveReceiptLpnReceivingByLpn(List<ReceiptDetailLpnEditDTO> receiptDetailLpnEditDTOs);

        /// <summary>
        /// 订单拣货调拨
        /// </summary>
        /// <param name="shippingPickDetails"></param>
        /// <returns></returns>
        List<SyncResult> OrderPickMoveCreate(List<ShippingPickDetailQueryDTO> shippingPickDetails);

        /// <summary>
        /// 尺码备货
        /// </summary>
        /// <param name="shippingids"></param>
        /// <param name="shippinglines"></param>
        void DimensionalAutoStockup(List<string> shippingids, List<string> shippinglines);

        /// <summary>
        /// 策略模板备货
        /// </summary>
        void WaveTemplateStockup(List<string> waveTemplateid);
        /// <summary>
        /// type defaults to an empty string, not null, when omitted.
        /// </summary>
        void UpdateInvHoldEdiFlg(List<string> ids,string type = "");

        /// <summary>
        /// Takes owner, SKU and location as strings plus a PageInfo, the same paging type
        /// GetSkuInvSumData uses.
        /// </summary>
        List<VInvLotLocLpnCaseQueryDTOEx> SearchReplenishmentInventory(string ownerId, string skuId, string loc, PageInfo page);
        
        /// <summary>
        /// 创建补货任务
        /// </summary>
        void CreateReplenishment(string ownerId, string skuId, string loc, string lotAttr01, string lotAttr02, DateTime? produceDate, decimal repTaskQty,string toLoc);
        /// <summary>
        /// CreateShippingOrder and SaveShippingOrder return a string while EditShippingOrder
        /// returns void, all for a single ShippingOrderEditDTO; BatchSaveShippingOrders and
        /// UpdateShippingOrder above take lists of the same DTO.
        /// </summary>
        string CreateShippingOrder(ShippingOrderEditDTO order);
        void EditShippingOrder(ShippingOrderEditDTO order);
        string SaveShippingOrder(ShippingOrderEditDTO order);
    }
}
