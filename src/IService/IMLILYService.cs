using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.MIVETRO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Many members here take no arguments and act on state that earlier Set... calls put on the
    /// instance, so the order of calls matters.
    /// </summary>
    public interface IMLILYService
    {

        /// <summary>
        /// Stores the receiving type on the instance for the later receiving calls; it has no
        /// return value to check.
        /// </summary>
        void SetRecevingType(string type);

        /// <summary>
        /// Looks up a suggested location for one LPN; GetDatasSuggestLoc2 below has the same
        /// signature.
        /// </summary>
        ReceiptSearchSuggestLoc GetDatasSuggestLoc(string lpn);

        /// <summary>
        /// Stores the rows that ExecuteReceiving and ExecuteSubmitReceiving use, since those two
        /// calls take no arguments.
        /// </summary>
        void SetReceivingDatas(List<ReceiptUdfDetailDTO> datas);

        /// <summary>
        /// Takes no arguments, so it works on the data passed to SetReceivingDatas and the type
        /// from SetRecevingType.
        /// </summary>
        void ExecuteReceiving();

        /// <summary>
        /// Also parameterless, so it depends on the same state set before it.
        /// </summary>
        void ExecuteSubmitReceiving();
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 打印单
        /// </summary>
        /// <returns></returns>
        List<MIVETROReceivingPrintSumDTO> ReceivingPrintDatas();
#endif

        /// <summary>
        /// Both arguments are optional and default to null, so callers may pass neither.
        /// </summary>
        void BatchReceivingSubmit(List<string> guids = null,string methodName = null);
        /// <summary>
        /// 组盘接口
        /// </summary>
        /// <param name="palletizedDTO"></param>
        /// <returns></returns>
        object ReceivingCodeDisk(ReceivingPalletizedDTO palletizedDTO);

        #region 独特接口
        /// <summary>
        /// The members in this region are specific to one customer flow and are kept apart from the
        /// shared ones.
        /// </summary>
        void BatchSaveReceipts(List<ReceiptEditDTO> datas);

        /// <summary>
        /// Sets a flag on the instance; calling it with no argument sets it to false.
        /// </summary>
        void SetIsBom(bool IsBom = false);

#if CANNOT_COMPILE // nobody implements or calls it
        void BatchSaveShippingOrders(List<ShippingOrderEditDTO> datas);
#endif

        void QCUpdateReceivingDetails(List<MIVETROReveivingUpdateDTO> datas);

        void QCUpdateReceivingDetails2(List<MIVETROReveivingUpdateDTO> datas);

        /// <summary>
        /// isUpdateLotAttr defaults to false, so lot attributes change only when a caller asks for
        /// it.
        /// </summary>
        void UpdateReceivingDatas(List<ReceiptDetailHistoryEditDTO> datas, bool isUpdateLotAttr = false);

        /// <summary>
        /// Both flags default to false; callers must opt in to logging header failures or closing
        /// details.
        /// </summary>
        void UpdateShippingDatas(List<ShippingDetailHistoryEditDTO> datas, bool IsLogMainFail = false, bool IsCloseDetail = false);

        /// <summary>
        /// Sets a flag on the instance that later receiving calls on the same instance see.
        /// </summary>
        void SetIsExceedReceiving(bool isExceedReceiving);

        /// <summary>
        /// Takes a source and a target receipt detail, in that order.
        /// </summary>
        void QRReceiving(ReceiptDetailEditDTO fromDetail, ReceiptDetailEditDTO toDetail);
        #endregion

        /// <summary>
        /// Filters receipt details with the shared dynamic search parameters.
        /// </summary>
        List<MIVETROReceiptDetailDTO> SearchReceiptDetail(SearchParameters search);

        void UpdateInvOtransferDatas(List<InvOtransferEditDTO> datas);

        void UpdateInvMoveDatas(List<InvMoveEditDTO> datas);

        void UpdateInvTransferDatas(List<InvTransferEditDTO> datas);

        void UpdateShippingOrder(List<ShippingOrderEditDTO> datas);

        void UpdateInvHold(List<InvHoldEditDTO> datas);

        void BatchCloseReceiptDetails(List<ReceiptDetailEditDTO> datas);

        void BatchCloseShippingOrderDetails(List<ShippingOrderDetailEditDTO> datas);
        /// <summary>
        /// Takes a list of lot identifiers and returns pack detail rows for them.
        /// </summary>
        List<ApiLotPackDetail> MIVETROGetSkuPackDetail(List<string> lots);

        void UpdateReceiptDetails(List<ReceiptDetailEditDTO> datas);

        void UpdateShippingOrderDetails(List<ShippingOrderDetailEditDTO> datas);

        void UpdateReceiptOrder(List<ReceiptEditDTO> datas);

        /// <summary>
        /// 入库单明细取消接口
        /// </summary>
        /// <param name="receiptDetail"></param>
        /// <returns></returns>
        List<SyncResult> UnCancelReceiptDetail(List<ReceiptDetailEditDTO> receiptDetail);

        /// <summary>
        /// 入库单泡多LPN接口
        /// </summary>
        /// <param name="lpnlist"></param>
        /// <returns></returns>
        List<SyncResult> ReceiptLpnAddOrDelete(List<MIVETROReceiptDetailLpnEditDTO> lpnlist);
        /// <summary>
        /// 测试选项
        /// </summary>
        /// <param name="mivetroServiceOptions"></param>
        void SetMivetroServiceOptions(MivetroServiceOptions mivetroServiceOptions);

        /// <summary>
        /// 获取波次
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<WaveTogetherPickQueryDTO> GetWaveList(SearchParameters searchParameters);

        /// <summary>
        /// 波次调配拣货数量
        /// </summary>
        void WaveTogetherPick();
        /// <summary>
        /// 拣货任务明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<WavePickTaskDetailQueryDTO> GetWavePickTaskDetail(SearchParameters searchParameters);

        /// <summary>
        /// Works on the given list of wave pick task ids.
        /// </summary>
        void AssignWavePickTasksByTaskIds(List<string> wavePickTaskIdList);


        /// <summary>
        /// 拣货任务 分配和下达 是否使用用户分仓权限
        /// </summary>
        bool IsUseUserAuth { get; set; }
        /// <summary>
        /// A settable flag on the instance, like IsUseUserAuth above, that later calls can read.
        /// </summary>
        bool IsBatchPick { get; set; }
        /// <summary>
        /// Takes no arguments, so the result depends on the task data and filters set beforehand.
        /// </summary>
        List<WavePickTaskDetailQueryDTO> SearchPickTaskDetails();

        /// <summary>
        /// Sets the carton number on the instance for the picking calls that follow.
        /// </summary>
        void SetCatonNo(string cartonNo);
        /// <summary>
        /// isReset defaults to true. Pass false to keep the state already on the instance.
        /// </summary>
        void SetTaskData(string taskId, bool isReset = true);

        /// <summary>
        /// Overload that takes the task entity directly instead of looking it up by id.
        /// </summary>
        void SetTaskData(wave_pick_task data, bool isReset = true);

        /// <summary>
        /// Only the quantity is passed; which task is picked comes from SetTaskData.
        /// </summary>
        void TaskPick(decimal pickQty);

        /// <summary>
        /// The filters set here apply to later parameterless calls such as SearchPickTaskDetails.
        /// </summary>
        void SetTaskDetailFilters(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query);
        /// <summary>
        /// 检查分货是否完成
        /// </summary>
        /// <returns></returns>
        bool CheckSkuPickComplete();
        /// <summary>
        /// 任务明细自动分货
        /// </summary>
        Tuple<int,int,List<string>,string> WavePickTaskDetailsAutoAllocated();

        /// <summary>
        /// isNew is a string, not a bool, and defaults to null; pickTaskType defaults to an empty
        /// string.
        /// </summary>
        string GetCartonNo(string orderId, string carrierId, string isNew = null, string pickTaskType = "");

        /// <summary>
        /// app包裹完成修改shipping_packing_detail数据
        /// </summary>
        /// <param name="dto"></param>
        void UpdatePackingDetailUdf(ShippingPackingDetailEditDTO dto);

        /// <summary>
        /// 合并拣货
        /// </summary>
        /// <returns></returns>
        List<SyncResult> WavePickTaskDetailsAutoPicked();

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 生成装箱作业
        /// </summary>
        void AutoGenerateShippingPacking();
#endif

        /// <summary>
        /// Moves stock by LPN using one move DTO.
        /// </summary>
        void MoveByLpn(InvMoveEditDTO moveDto);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Builds print rows from the same move DTO that MoveByLpn takes.
        /// </summary>
        List<MIVETROReceivingPrintSumDTO> MovePrintDatas(InvMoveEditDTO moveDto);
#endif

        /// <summary>
        /// Identifies the row by receipt, line and SKU.
        /// </summary>
        string GetSuggestLocBySku(string receipt_id, string line_id, string sku_id);

        /// <summary>
        /// The type argument and the two lot attributes narrow the lookup for the SKU.
        /// </summary>
        List<VInvLotLocLpnCaseQueryDTO> GetInvByLpn(string SKU_ID, string type, string LOT_ATTR01, string LOT_ATTR02);

        /// <summary>
        /// Returns the free locations that match the group, zone and row.
        /// </summary>
        List<string> GetFreeLoc(string LOC_GROUP,string ZONE_ID,string ROW);

        /// <summary>
        /// The caller passes its own BaseInfoService instance in.
        /// </summary>
        string BatchReceivingBycase(BaseInfoService baseInfoService, string case_id, string lpn_id, string loc);

        /// <summary>
        /// The two flags control whether the created transfers are also allocated and confirmed.
        /// </summary>
        List<SyncResult> CreateInvTransfer(List<InvTransferEditDTO> invTransfers, bool isAllocated, bool isConfirmed);

        /// <summary>
        /// The search DTO used here is also used by GetWavePickBorrowInfo.
        /// </summary>
        MIVETROWavePickShowQtyDTO GetWavePickShowQty(MIVETROWavePickSearchDTO data);

        List<MIVETROWavePickBorrowInfoDTO> GetWavePickBorrowInfo(MIVETROWavePickSearchDTO data);

        void WavePickBorrow(MIVETROWavePickBorrowDTO data);

        /// <summary>
        /// The same submit DTO is passed to CheckOverPick, CheckPickDataToStep and
        /// GetWavePickPrintData.
        /// </summary>
        void StockupPick(WaveStockupPickSubmitDTO pick);

        /// <summary>
        /// Returns a single SyncResult rather than a list.
        /// </summary>
        SyncResult CheckOverPick(WaveStockupPickSubmitDTO pick);

#if CANNOT_COMPILE // nobody implements or calls it
        string CheckPickDataToStep(WaveStockupPickSubmitDTO pick);
#endif

        MIVETROWavePickPrintInfoDTO GetWavePickPrintData(WaveStockupPickSubmitDTO data);

        /// <summary>
        /// RfUpdatePalletizedQty takes the same DTO.
        /// </summary>
        void UpdatePalletizedQty(ReceiptDetailLpnEditDTO data);

        /// <summary>
        /// Paged with PageInfo.
        /// </summary>
        List<MIVETROSkuInvSumDTO> GetSkuInvSumData(string skuId, PageInfo page);

        /// <summary>
        /// 超收检查
        /// </summary>
        List<SyncResult> OverReceivingCheck();

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 修改包装方式
        /// </summary>
        /// <param name="data"></param>
        void RfUpdatePalletizedQty(ReceiptDetailLpnEditDTO data);
#endif

        /// <summary>
        /// 获取入库单的建议库位
        /// </summary>
        /// <param name="lpn"></param>
        /// <returns></returns>
        ReceiptSearchSuggestLoc GetDatasSuggestLoc2(string lpn);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Returns a string instead of throwing, so callers must inspect the text.
        /// </summary>
        string MoveLpnCheck(string loc, string lpn, string tolpn);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Returns one SyncResult per item.
        /// </summary>
        List<SyncResult> BatchSaveReceiptLpnReceivingByLpn(List<ReceiptDetailLpnEditDTO> receiptDetailLpnEditDTOs);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Creates moves from shipping pick detail rows.
        /// </summary>
        List<SyncResult> OrderPickMoveCreate(List<ShippingPickDetailQueryDTO> shippingPickDetails);
#endif

        /// <summary>
        /// 自动装箱
        /// </summary>
        /// <param name="shippingids"></param>
        /// <param name="shippinglines"></param>
        void DimensionalAutoStockup(List<string> shippingids, List<string> shippinglines);

        /// <summary>
        /// 播种墙生成装箱
        /// </summary>
        /// <param name="waveTemplateid"></param>
        void WaveTemplateStockup(List<string> waveTemplateid);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 更新unhold单状态
        /// </summary>
        /// <param name="ids"></param>
        void UpdateInvHoldEdiFlg(List<string> ids, string type = "");
#endif

        /// <summary>
        /// Paged query filtered by owner, SKU and location.
        /// </summary>
        List<VInvLotLocLpnCaseQueryDTOEx> SearchReplenishmentInventory(string ownerId, string skuId, string loc, PageInfo page);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// produceDate may be null, and toLoc sets where the replenishment goes.
        /// </summary>
        void CreateReplenishment(string ownerId, string skuId, string loc, string lotAttr01, string lotAttr02, DateTime? produceDate, decimal repTaskQty, string toLoc);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Returns a string. EditShippingOrder returns nothing.
        /// </summary>
        string CreateShippingOrder(ShippingOrderEditDTO order);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Has no return value, unlike CreateShippingOrder and SaveShippingOrder.
        /// </summary>
        void EditShippingOrder(ShippingOrderEditDTO order);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Returns a string, like CreateShippingOrder.
        /// </summary>
        string SaveShippingOrder(ShippingOrderEditDTO order);
#endif
    }
}
