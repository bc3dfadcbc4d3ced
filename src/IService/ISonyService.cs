using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Customization.Sony;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.Sony;
using SCM.WMS7.DTO.Api.SonyApiDTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Service contract for one client's outbound, scanning, loading, stock move, replenishment,
    /// work order and invoicing flows. Several members are setters such as Init, SetProcessData,
    /// SetMoveParam and SetTransferConfirmAndCreateMoveParam that store state read by a later call,
    /// so one instance carries per-operation state between calls.
    /// </summary>
    public interface ISonyService
    {

        /// <summary>
        /// 记录操作异常到SHIPPING_ORDER_ERROR_LOG
        /// </summary>
        /// <param name="OPEARTION_MODULE"></param>
        /// <param name="OPEARTION_FUNCTION"></param>
        /// <param name="OPEARTION_INTERFACE_NAME"></param>
        /// <param name="OPERATION_ERROR_CONTENT"></param>
        /// <param name="OPERATION_NAME"></param>
        /// <param name="ORDER_ID"></param>
        /// <param name="OPERATION_TYPE">OUTBOUND</param>
        void OrderOperationErrorLog(string OPEARTION_MODULE, string OPEARTION_FUNCTION, string OPEARTION_INTERFACE_NAME, string OPERATION_ERROR_CONTENT, string OPERATION_NAME, string ORDER_ID, string OPERATION_TYPE);

        /// <summary>
        /// wave撤销拣货
        /// </summary>
        void WaveRecallOrder(string shippingOrderId);

        /// <summary>
        /// 判断出库单是否超时
        /// </summary>
        /// <returns></returns>
        bool IsShippedOverTime();

        /// <summary>
        /// 初始化参数
        /// </summary>
        /// <param name="shipingOrderId"></param>
        void Init(string shipingOrderId);

        /// <summary>
        /// 更新波次udf
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="waveSettingUdf"></param>
        void UpdateWaveUdfFields(string waveId, DTO.Api.UDFSettingDTO waveSettingUdf);

        /// <summary>
        /// Takes the whole edit DTO for a shipping order; its fields decide what gets written.
        /// </summary>
        void UpdateShippingOrder(ShippingOrderEditDTO orderEditDto);
        
        /// <summary>
        /// 裁切出库单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        void CuttingOrder(string shippingOrderId);

        /// <summary>
        /// Completes the work order given by vasOrderId using the received quantities in the
        /// request DTO.
        /// </summary>
        void FinishVasOrder(string vasOrderId, VasOrderReceivedReqeustDTO received);

        /// <summary>
        /// put away confirm
        /// </summary>
        void VasPutawayConfirm(VasPutawayDetailQueryDTO putawayDto);

        /// <summary>
        /// 工单拣货
        /// </summary>
        /// <param name="pickDto"></param>
        void VasOrderPicked(VasPickDetailEditDTO pickDto);

        /// <summary>
        /// Groups wave pick lines for bundled items; isshipping defaults to "N", and null
        /// groupFields or locUsageSc leave that filter or grouping to the implementation.
        /// </summary>
        List<WavePickDetailSumQueryDTO> GetWavePickBomList(string waveId, string fromLoc, string ownerID, string skuID, string customerid, string isshipping = "N", List<string> groupFields = null, List<string> locUsageSc = null);

        /// <summary>
        /// Bundled-item counterpart of WavePickByLoc; it adds the owner and SKU so the pick can be
        /// tied to the bundle.
        /// </summary>
        void BomWavePickByLoc(List<string> pickIds, string fromLoc, decimal qty, string ownerId, string skuId);

        /// <summary>
        /// 设置出库单挑拣任务明细表
        /// </summary>
        void SetShippingPickTask(List<string> pickIdList);

        /// <summary>
        /// 设置shippingpickdetail的bomname等相关信息
        /// </summary>
        /// <param name="ownerId">货主</param>
        /// <param name="skuId">sku</param>
        void SetBomDetail(string ownerId, string skuId);

        /// <summary>
        /// Stores the quantity used by a later pick step rather than picking at once.
        /// </summary>
        void SetPickQty(decimal qty);

        /// <summary>
        /// 设置来源库位
        /// </summary>
        /// <param name="loc"></param>
        void SetFromLoc(string loc);

        /// <summary>
        /// 根据库位和pickIds 拣货
        /// </summary>
        /// <param name="pickIds">pickid，多个用逗号分割</param>
        /// <param name="fromLoc">库位</param>
        /// <param name="qty">数量</param>
        void WavePickByLoc(List<string> pickIds, string fromLoc, decimal qty);

        /// <summary>
        /// Processes a serial scan for a bundled item; pickQty is a decimal, so fractional
        /// quantities can reach this call.
        /// </summary>
        void ScanSerailProcessBom(string bomName, string skuId, string ownerId, decimal pickQty, string orderId);

        /// <summary>
        /// IsCheckQty defaults to true, and isBomPick "N" selects plain pick lines rather than
        /// bundled ones.
        /// </summary>
        List<ShippingPickDetailQueryDTO> GetPickDetailInfos(string waveId, string ownerID, string fromLoc, string skuID, string customerid, string isshipping = "N", bool IsCheckQty = true, string isBomPick = "N");

        /// <summary>
        /// 按照skuid分组的拣货数据
        /// </summary>
        /// <returns></returns>
        List<WavePickDetailSumQueryDTO> GetWavePickSumDatas(
                                string waveId,
                                string fromLoc,
                                string ownerID,
                                string skuID,
                                string customerid, string isshipping = "N", List<string> groupFields = null,
                                List<string> LocUsageScs = null, string isBomPick = "N"
            );

        /// <summary>
        /// Returns pick info for one shipping order, grouped by SKU and narrowed to the given
        /// bundle name.
        /// </summary>
        List<SonyPickQuery> GetBomPickInfoGroupBySku(string shippingOrderId, string bomName, string skuId);

        /// <summary>
        /// Must run before ProcessSerial, which takes only the serial, property and check code and
        /// relies on the order, owner, SKU and check type stored here. bomName defaults to an empty
        /// string.
        /// </summary>
        void SetProcessData(string orderId, string orderType, string ownerId, string skuId, string checkType, string bomName = "");

        /// <summary>
        /// Uses the context stored by the last SetProcessData call.
        /// </summary>
        void ProcessSerial(string serialNo, string skuProperty, string checkCode);

        /// <summary>
        /// Groups the picks of one order by order line for the given SKU and SKU property.
        /// </summary>
        List<SonyPickQuery> GetPickInfoGroupByOrderLineId(string shippingOrderId, string skuId, string skuProperty);


        /// <summary>
        /// 扫描出库数量分析
        /// </summary>
        /// <param name="scanShippedQtyStr"></param>
        /// <returns></returns>
        int ScanShippedQtyAnalysis(string scanShippedQtyStr);


        /// <summary>
        /// 根据单号和供应商编号扫描出货 库位会自动根据拣货预扣现有量的判断，剔除不足的数据 最终逻辑扣除现有量
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="skuid"></param>
        /// <param name="qty"></param>
        /// <returns>未提交的订单id</returns>
        string ShippedBySku(string orderId, string skuid, LotAttributeDTO skulot, string qty, List<string> serialList = null, bool IsAllZero = false, string externalid = "", string OverTimeReason = "");

        /// <summary>
        /// Stores the transfer parameters that TransferConfirmAndCreateMove reads. The two serial
        /// arguments are optional and default to null.
        /// </summary>
        void SetTransferConfirmAndCreateMoveParam(string transactionId, string skuId, string fromLoc, string toLoc, decimal transferQty, string fromSkuProperty, string toSkuProperty, SerialNOQueryDTO SerialNoQueryDto = null, string serialNo = null);

        /// <summary>
        /// Confirms the transfer set up by the last SetTransferConfirmAndCreateMoveParam call and
        /// creates the move.
        /// </summary>
        InvTransferQueryDTO TransferConfirmAndCreateMove();

        /// <summary>
        /// Must be called before the ScanSerialAndShippedBySku variants; isBomShipped defaults to
        /// false.
        /// </summary>
        void SetScanSerialAndShippedBySkuPamam(string judgeSerialUniqueMode, bool isBomShipped = false);

        /// <summary>
        /// Takes the scanned quantity as a raw string, the same kind of input that
        /// ScanShippedQtyAnalysis converts to an int.
        /// </summary>
        string ScanSerialAndShippedBySku(string orderId, string skuId, LotAttributeDTO skuLot, string fromLoc, bool isSerial, string serialNo, string scanShippedQtyStr, string checkCode, bool isAssignSerialShip);

        /// <summary>
        /// Same signature as ScanSerialAndShippedBySku; callers choose between the variants by
        /// name.
        /// </summary>
        string ScanSerialAndShippedBySkuNew(string orderId, string skuId, LotAttributeDTO skuLot, string fromLoc, bool isSerial, string serialNo, string scanShippedQtyStr, string checkCode, bool isAssignSerialShip);

        /// <summary>
        /// Third variant with the same signature as the two above.
        /// </summary>
        string ScanSerialAndShippedBySkuNew2(string orderId, string skuId, LotAttributeDTO skuLot, string fromLoc, bool isSerial, string serialNo, string scanShippedQtyStr, string checkCode, bool isAssignSerialShip);

        /// <summary>
        /// sony原始出库单批量保存到cstms_inv_num临时表
        /// </summary>
        /// <param name="datas"></param>
        void SonyBatchSaveOrderTempDatas(List<DTO.Customization.Sony.cstms_inv_num> datas);

        /// <summary>
        /// sony根据临时表生成出库单
        /// </summary>
        /// <returns></returns>
        List<DTO.Other.SyncResult> SaveTempDataToShippingOrder();

        /// <summary>
        /// Stores the order ids that OneKeyReceivingByOrderIds then processes; isPicked defaults to
        /// false.
        /// </summary>
        void SetOneKeyReceivingParam(List<string> orderIds, bool isPicked = false);

        /// <summary>
        /// Returns one SyncResult per item, so a failure on one order can be reported without
        /// losing the results for the others.
        /// </summary>
        List<DTO.Other.SyncResult> OneKeyReceivingByOrderIds();

        /// <summary>
        /// 保存出库单Pllent明细
        /// </summary>
        /// <param name="shippingPackingDetailEditDTO"></param>
        string SaveGroupPllentDetail(ShippingPackingDetailEditDTO shippingPackingDetailEditDTO);

        /// <summary>
        /// Unlike SaveGroupPllentDetail, this returns nothing.
        /// </summary>
        void SaveGroupPllentSkuDetail(ShippingPackingDetailListEditDTO shippingPackingDetailListEditDTO);

        /// <summary>
        /// Deletes pallet SKU detail rows by guid.
        /// </summary>
        void DeleteGroupPllentSkuDetail(List<string> guidList);

        /// <summary>
        /// Paged and filtered search through the dynamic SearchParameters model.
        /// </summary>
        List<VShippingPackingDetailListQueryDTO> SearchShippingPackingDetailList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters);

        /// <summary>
        /// Edits an existing pallet SKU detail row.
        /// </summary>
        void EditGroupPllentSkuDetail(ShippingPackingDetailListEditDTO shippingPackingDetailListEditDTO);


        /// <summary>
        /// Returns the page of containers that the search parameters select.
        /// </summary>
        List<ContainerQueryDTO> GetContainerListByPage(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search);

        /// <summary>
        /// Creates container rules for the filtered SKUs under the given rule and transaction.
        /// </summary>
        void CreateSkuContainerRuleBySku(List<DTO.Other.SkuContainerRuleSkuFilterDTO> skuFilterList, string ruleId, string transactionId);


        /// <summary>
        /// Attaches one pick line to the given shipping container.
        /// </summary>
        void CustomizedShippingContainer(string shippingContainerId, string pickId);

        /// <summary>
        /// Removes only the listed pick ids from the container.
        /// </summary>
        void DeleteShippingContainerDetails(string shippingContainerId, List<string> pickIds);

        /// <summary>
        /// isCompleteLoad defaults to false; the results are reported per container.
        /// </summary>
        List<DTO.Other.SyncResult> AddLoadOrderDetails(string loadId, List<string> shippingContainerIds, bool isCompleteLoad = false);

        /// <summary>
        /// Ships a load identified by both the load id and the external order id.
        /// </summary>
        List<DTO.Other.SyncResult> LoadOrderShipping(string loadId, string externalOrderId);

        /// <summary>
        /// Batch form of LoadOrderShipping that takes load ids only.
        /// </summary>
        List<SyncResult> LoadOrderShippingByIds(List<string> loadIds);

        /// <summary>
        /// Sets the carton type for each container in the list on the given load.
        /// </summary>
        void UpdateLoadOrderCartonType(string loadId, List<ShippingContainerCartonTypeDTO> shippingContainerCartonTypeList);

        /// <summary>
        /// Records the weight through the shipping order edit DTO.
        /// </summary>
        void OrderWeigh(ShippingOrderEditDTO orderEditDto);

        /// <summary>
        /// Takes and returns a list of waves; the returned entries say whether each wave has a
        /// suit.
        /// </summary>
        List<WaveQueryDTO> CalcWaveHasSuit(List<WaveQueryDTO> waveQueryDtoList);

        /// <summary>
        /// Attaches picks for suit items; its signature is identical to
        /// ShippingContainerPickAttach.
        /// </summary>
        void ShippingContainerSuitPickAttach(string customerId, string waveId, string shippingContainerId, ShippingContainerPickSkuDTO pickSku, string shippingOrderId);

        /// <summary>
        /// Attaches picks for ordinary SKUs to a shipping container.
        /// </summary>
        void ShippingContainerPickAttach(string customerId, string waveId, string shippingContainerId, ShippingContainerPickSkuDTO pickSku, string shippingOrderId);

        List<DoPrintDetailQueryDTO> SearchDoPrintDetail(
            Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParam);

        /// <summary>
        /// The scanned quantity arrives as a string, as in the other scan methods.
        /// </summary>
        ReplenishmentScanResultDTO CTOSkuReplenishmentScan(string orderId, string skuId, string caseId,
            string scanShippedQtyStr);

        /// <summary>
        /// Serial-based counterpart of CTOSkuReplenishmentScan; it takes a lot attribute instead of
        /// a quantity string.
        /// </summary>
        ReplenishmentScanResultDTO CTOSerialSkuReplenishmentScan(string orderId, string skuId, LotAttributeDTO skuLot,
            string caseId, string scanSerialNo);

        List<SonyCTODataQuery> SearchCTODatas(string ctoCaseNo);//CTO
        /// <summary>
        /// Updates a receipt under the given warehouse configuration.
        /// </summary>
        void ReceiptUpdateCollision(string id, WHConfigQueryDTO wh);

        /// <summary>
        /// Processes at most maxProcessCount matching records, 100000 by default.
        /// </summary>
        void ExecuteInvHold(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters,
            string createMode, string operateType, string holdReasonSc = "", string holdReasonDescr = "",
            int maxProcessCount = 100000);

        /// <summary>
        /// Mirror of ExecuteInvHold with the same defaults and the same 100000 limit.
        /// </summary>
        void ExecuteInvUnHold(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters,
            string createMode, string operateType, string holdReasonSc = "", string holdReasonDescr = "",
            int maxProcessCount = 100000);

        List<string> DeleteShippingOrder(List<string> shippingOrderIds); //批量删除出库单

        List<SyncResult> RedirectedPickInfo(List<string> orderIds); //重新分配 根据ordername 和skuid分配容器


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Cuts each order and returns case ids.
        /// </summary>
        List<string> CuttingOrderRetBackCaseID(List<string> shippingOrderIds);
#endif

        List<SyncResult> ProcessBomPickInfo(List<string> orderIds); //mark shipping 页面加bom拣货，根据捆绑规则生成bom gourping 信息到shippingpickdetail

        List<SonySkuLocPropertyDataQuery> SearchSkuLocPropertyDatas(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search); // sku LOC QTY PROPERTY BUCKET 明细 
        /// <summary>
        /// Quantity is a string here, while WavePickByLoc takes a decimal.
        /// </summary>
        string WavePickCaseByLoc(List<string> pickId, string fromloc, string qty, string pickpackuom);

        /// <summary>
        /// caseid和pieceuom 扫描拣货
        /// </summary>
        /// <param name="pickId">明细id</param>
        /// <param name="fromloc">库位id</param>
        /// <param name="qty">拣货数量</param>
        /// <param name="pickpackuom">UomSC F04 F13</param>
        /// <returns>caseid</returns>
        string WavePickCaseByLocNew(List<string> pickId, string fromloc, string qty, string pickpackuom);


        /// <summary>
        /// Paged search over machining conditions.
        /// </summary>
        List<MachiningConditionQueryDTO> GetMachiningConditionList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search);

        /// <summary>
        /// Saves the machining condition edit DTO.
        /// </summary>
        void SaveMachiningConditionList(MachiningConditionEditDTO machiningConditionEditDTO);

        /// <summary>
        /// Deletes machining conditions by id.
        /// </summary>
        void DeleteMachiningCondition(List<string> ids);

        /// <summary>
        /// Returns a list of objects, one entry per import outcome.
        /// </summary>
        List<object> ImportMachiningCondition(List<ImportMachiningConditionDTO> importMachiningConditionDTOs);

        /// <summary>
        /// Paged search over SKU classes.
        /// </summary>
        List<SkuClassQueryDTO> GetSkuClassListByPage(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search);

        /// <summary>
        /// Saves a batch of work orders.
        /// </summary>
        void SonyCSMCSaveVasOrder(List<VasOrderEditDTO> vasOrderEditDTO);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Line is a decimal key, and type selects which flag to update.
        /// </summary>
        void SonyCSMCUpdateReceiptFlag(string id, decimal line, string type);
#endif

        /// <summary>
        /// Returns one SyncResult per imported SKU row.
        /// </summary>
        List<SyncResult> BatchImportSkuABC(List<ImportSkuRuleABCDto> importSkuData);

        /// <summary>
        /// Looks up bundle data for one order by suit code.
        /// </summary>
        SonyShippingBomDataQuery GetShippingBomData(string orderId, string suitCode);

        /// <summary>
        /// Searches order detail rows.
        /// </summary>
        List<SonyOrderDetailDataQuery> SearchOrderDetails(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search);

        /// <summary>
        /// Regroups rows that have already been fetched by the listed field ids.
        /// </summary>
        List<SonyOrderDetailDataQuery> ToGroupByFieldIds(List<SonyOrderDetailDataQuery> data, List<string> groupFieldIds);

        /// <summary>
        /// The return type is object, so callers must know the shape of the result.
        /// </summary>
        object GetProcesQuery(string procesId, string skuId);

        /// <summary>
        /// Reports whether the source location exists on the given transfer.
        /// </summary>
        bool CheckFromLocIsExist(string TransferId, string FromLoc);

        /// <summary>
        /// Checks the SKU and its property at the source location of a transfer.
        /// </summary>
        bool CheckSkuAndSkuProperty(string transferId, string FromLoc, string SkuId);

        /// <summary>
        /// Returns the SKU rule for one SKU.
        /// </summary>
        SkuRuleQueryDTO GetSkuRuleQueryDTO(string SkuId);

        /// <summary>
        /// Returns the transfer with the given id.
        /// </summary>
        InvTransferQueryDTO GetInvTransferQueryDTO(string TransferId);

        /// <summary>
        /// Returns a bool instead of throwing to report the result of the save.
        /// </summary>
        bool SaveInvTransferSerial(List<InventoryTransferSerialQueryDTO> invTransferSerialDTOList);

        /// <summary>
        /// Saves one serial together with its SKU property and location.
        /// </summary>
        void SaveInvSerial(InventoryTransferSerialQueryDTO inventoryTransferSerialQueryDTO, string SkuProperty,
            string Loc);

        /// <summary>
        /// Checks that every listed serial is covered by the transfer's serial rule.
        /// </summary>
        bool CheckTransferSerialRuleIdsIsExist(string TransferId, string SkuId, List<string> SerialNos);

        /// <summary>
        /// Returns the pick detail for one SKU on a transfer.
        /// </summary>
        InvTransferPickDetailQueryDTO GetInvTransferPickDetailQueryDTO(string TransferId, string SkuId);

        /// <summary>
        /// Returns one SKU, looked up by owner.
        /// </summary>
        SkuQueryDTO GetSkuQueryDTO(string OwnerId, string SkuId);

        /// <summary>
        /// Returns inventory by owner and SKU.
        /// </summary>
        InvLotLocLpnCaseQueryDTO GetInvLotLocLpnCaseQueryDTO(string OwnerId, string SkuId);

        /// <summary>
        /// Lists the transfer types of one serial rule.
        /// </summary>
        List<SerialRuleInventoryTransferTypeQueryDTO> GetSerialRuleInventoryTransferTypeQueryDTOList(
            string SerialRuleId);

        /// <summary>
        /// Filters the serials of a transfer by serial id.
        /// </summary>
        List<InventoryTransferSerialQueryDTO> GetInventoryTransferSerialQueryDTOList(string TransferId,
            List<string> SerialIds);

        /// <summary>
        /// Bulk SKU lookup for a single owner.
        /// </summary>
        List<SonySkuDataQuery> GetSkuInfoBySkuids(string ownerid, List<string> skuids);

        /// <summary>
        /// Dynamic search over shipping pick details.
        /// </summary>
        List<SonyPickDataQuery>
            GetShippingPickDetailListByQuery(
                Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryparameters);


        /// <summary>
        /// Dynamic search over inventory.
        /// </summary>
        List<VInvLotLocLpnCaseQueryDTO> GetInventoryListByQuery(
            Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryparameters);


        /// <summary>
        /// Stores the move parameters that MoveBySku then reads; userids defaults to null.
        /// </summary>
        void SetMoveParam(InvMovePickDetailQueryDTO invMovePickDetailParam, DTO.Query.LotAttributeDTO skulot,
            List<string> userids = null);

        /// <summary>
        /// Runs the move prepared by the last SetMoveParam call.
        /// </summary>
        string MoveBySku();

        /// <summary>
        /// Creates and confirms moves from transfers, with one result per transaction id.
        /// </summary>
        List<SyncResult> CreatedInvMoveAndConfirmFromInvTransfer(List<string> transactionIds);

        /// <summary>
        /// Picks and ships a B2C order by its number.
        /// </summary>
        void B2CPickShipping(string numberNo, string shippingid);

        /// <summary>
        /// Updates a B2C pick with the given case type.
        /// </summary>
        void RFB2CPickUpdateShipping(string shippingid, string casetype);

        /// <summary>
        /// Searches B2C pick info.
        /// </summary>
        List<B2CPickInfo> GetB2CPickInfo(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters param);


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Receives one serial into the given case and location.
        /// </summary>
        SCM.WMS7.DTO.Other.ReceivingResult SerialReceiving(string receiptId, string skuId, LotAttributeDTO skuLot,
            string toCaseId, string toLoc,
            ReceivingSkuDTO receivingInfo, SerialNOQueryDTO serialInfo);
#endif


        #region 调拨操作

        /// <summary>
        /// 设置调拨的priorty字段，从PendingMove查看
        /// </summary>
        /// <param name="operation">调拨操作或补货操作</param>

        void SetInvMoveOperation(CreateInvMoveOperation operation);

        /// <summary>
        /// 调拨执行
        /// </summary>
        /// <returns></returns>
        SyncResult InvMoveConfirm(string moveId, InvMovePickDetailQueryDTO pickQuery, LotAttributeDTO skuLot);

        /// <summary>
        /// 查询待调拨
        /// </summary>
        /// <returns></returns>
        List<replenishment_advice_order> SearchReplenishmentAdviceOrder(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryparameters);

        /// <summary>
        /// 查询调拨明细
        /// </summary>
        /// <returns></returns>
        List<replenishment_advice_order_detail> SearchReplenishmentAdviceOrderDetail(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryparameters);


        /// <summary>
        /// 调拨和补货数据准备
        /// </summary>
        /// <param name="replenishmentAdviceId"></param>
        /// <param name="moveType"></param>
        /// <returns></returns>
        ReplenishmentAdviceOrderDetailQueryDTO MoveByReplenishmentAdviceOrder(string replenishmentAdviceId,string moveType);

        #endregion
        //调拨单拆分装盘
        List<SyncResult> CopyMoveAndDistribute(string moveId);

        /// <summary>
        /// 调拨建议单生成 从补货触发规则，水位规则，自动调拨规则。
        /// ADD_PRIORITY 重配舱 BACK_REPLENISHMENT下架补货 是手工调拨的所以不用生成
        /// </summary>

        List<SyncResult> ReplenishmentProposalGeneration(string ids);


        /// <summary>
        /// BOMLine 调拨，直接调源集合
        /// </summary>
        /// <param name="moveId"></param>
        /// <param name="pickQuery"></param>
        /// <param name="skuLot"></param>
        /// <returns></returns>
        SyncResult InvMoveBomConfirm(string moveId, InvMovePickDetailQueryDTO pickQuery, LotAttributeDTO skuLot);

        /// <summary>
        /// Automatic picking counterpart of MoveBySku, selected by moveType.
        /// </summary>
        string AutoPickingMoveBySku(string moveType);


        /// <summary>
        /// 调拨建议单关闭 status改成closed 关闭列表 先把原建议数量返回库存，调拨单取消，改为已关闭
        /// </summary>
        /// <param name="Ids"></param>
        /// <returns></returns>
        List<SyncResult> CloseReplenishmentAdviceOrder(string Ids);


        //设置
        void SetIsAutoPicking(bool isAutoPicking);
        //设置
        void SetIsSearchAll(bool isSearchAll);

        /// <summary>
        /// 保存sony接口日志
        /// </summary>
        /// <returns></returns>
        string SaveEventLogmessage(string typeName, object messageDto);

        /// <summary>
        /// 已打印的出库单id
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="printId"></param>
        /// <returns></returns>
        List<string> FilterPrintedData(List<string> orderIds, string printId);

        /// <summary>
        /// Updates a shipped order on behalf of the carrier.
        /// </summary>
        void UpdateShippedOrderForCarrier(ShippingOrderEditDTO orderEditDto);

        /// <summary>
        /// Updates a receipt on behalf of the carrier.
        /// </summary>
        void UpdateReceiptForCarrier(ReceiptEditDTO orderEditDto);

        /// <summary>
        /// Must be set before any member that depends on these options.
        /// </summary>
        void SetSonyWebapiOptions(SonyWebapiOptions option);

        /// <summary>
        /// 批量取消出库单
        /// </summary>
        /// <param name="externalOrderIds">批量的出库类型</param>
        /// <param name="isCheckOrderStatus">取消时是否需要判断抗战状态和拣货情况</param>
        /// <returns></returns>
        List<SyncResult> BatchCancelShippingOrder(List<string> externalOrderIds, bool isCheckOrderStatus);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Shares its signature with FinishVasOrder.
        /// </summary>
        void DpFinishVasOrder(string vasOrderId, VasOrderReceivedReqeustDTO received);
#endif

        

        /// <summary>
        /// takeCount and threadCount size the batches and set the parallelism of invoice creation.
        /// </summary>
        void CreateInvoice(string execType, int takeCount, int threadCount, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel queryModel);
    }
}
