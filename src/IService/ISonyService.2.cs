/*
 * Declares the contract for the Sony-specific warehouse operations: picking by wave and location,
 * BOM and serial-number scanning and shipping, shipping containers and load orders, value-added
 * orders, inventory holds, transfers, moves and replenishment advice orders. Inputs are mostly raw
 * string ids, DTOs from the imported namespaces, and SearchParameters or QueryModel for queries.
 * Several operations are split into a void Set… or Init method that receives the data and a later
 * method that takes little or none of it, and the interface itself does not enforce calling the
 * setter first. Batch operations report back through List<SyncResult>.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.SonyApiDTO;
using SCM.WMS7.DTO.Customization.Sony;
using SCM.WMS7.DTO.CustomsDeclaration.Sony;
using SCM.WMS7.DTO.DataPackage;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Flags are often strings defaulting to "N" rather than bools, and many members take several
    /// string ids in a row, so a swapped positional argument still compiles; callers using named
    /// arguments must match each parameter name exactly, including its capitalisation.
    /// </summary>
    public interface ISonyService {

        /// <summary>
        /// All seven parameters are strings, so the compiler cannot catch a wrong argument order;
        /// named arguments must use the names as declared, such as OPEARTION_MODULE.
        /// </summary>
        void OrderOperationErrorLog(string OPEARTION_MODULE, string OPEARTION_FUNCTION, string OPEARTION_INTERFACE_NAME, string OPERATION_ERROR_CONTENT, string OPERATION_NAME, string ORDER_ID, string OPERATION_TYPE);

        /// <summary>
        /// 波次回退分拣数据
        /// </summary>
        /// <param name="shippingOrderId"></param>
        void WaveRecallOrder(string shippingOrderId);

        /// <summary>
        /// 判断是否过期
        /// </summary>
        /// <returns></returns>
        bool IsShippedOverTime();

        /// <summary>
        /// IsShippedOverTime, declared above, takes no order id at all; Init is the member here
        /// that accepts one.
        /// </summary>
        void Init(string shipingOrderId);

        /// <summary>
        /// 修改波次UCC
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="waveSettingUdf"></param>
        void UpdateWaveUdfFields(string waveId, UDFSettingDTO waveSettingUdf);

        /// <summary>
        /// Takes the same ShippingOrderEditDTO type as OrderWeigh and UpdateShippedOrderForCarrier.
        /// </summary>
        void UpdateShippingOrder(ShippingOrderEditDTO orderEditDto);

        /// <summary>
        /// 订单切换过期通知
        /// </summary>
        /// <param name="shippingOrderId"></param>
        void CuttingOrder(string shippingOrderId);

        /// <summary>
        /// SONY大包装仓储加工完成(生成退货单)-接口
        /// </summary>
        /// <param name="vasOrderId"></param>
        void FinishVasOrder(string vasOrderId, VasOrderReceivedReqeustDTO received);

        /// <summary>
        /// 仓储上架通知-web api
        /// </summary>
        /// <param name="putawayDto"></param>
        void VasPutawayConfirm(VasPutawayDetailQueryDTO putawayDto);

        /// <summary>
        /// 大包装仓储加工点发通知-web api
        /// </summary>
        /// <param name="pickDto"></param>
        void VasOrderPicked(VasPickDetailEditDTO pickDto);

        /// <summary>
        /// 获取SONY汇总数据 
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="ownerID"></param>
        /// <param name="fromLoc"></param>
        /// <param name="skuID"></param>
        /// <returns></returns>
        List<WavePickDetailSumQueryDTO> GetWavePickBomList(string waveId, string fromLoc, string ownerID, string skuID, string customerid, string isshipping = "N", List<string> groupFields = null,
            List<string> locUsageSc = null);

        /// <summary>
        /// 标准装箱 [单容器] Bom分拣 按库位分拨
        /// <param name="pickIds"></param>
        /// <param name="fromLoc"></param>
        /// <param name="qty"></param>
        /// </summary>
        void BomWavePickByLoc(List<string> pickIds, string fromLoc, decimal qty, string ownerId, string skuId);

        /// <summary>
        /// 新建出库拣货任务
        /// </summary>
        /// <param name="pickIdList"></param>
        void SetShippingPickTask(List<string> pickIdList);

        /// <summary>
        /// 创建Bom拣货单
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        void SetBomDetail(string ownerId, string skuId);

        /// <summary>
        /// 设置拣货数量
        /// </summary>
        /// <param name="qty"></param>
        void SetPickQty(decimal qty);

        /// <summary>
        /// 设置拣货库位
        /// </summary>
        /// <param name="loc"></param>
        void SetFromLoc(string loc);


        /// <summary>
        /// Same first three parameters as BomWavePickByLoc, without its ownerId and skuId; qty is a
        /// decimal here, whereas WavePickCaseByLoc and ShippedBySku take their quantities as
        /// strings.
        /// </summary>
        void WavePickByLoc(List<string> pickIds, string fromLoc, decimal qty);

        /// <summary>
        /// bom序列号处理
        /// </summary>
        /// <param name="bomName"></param>
        /// <param name="skuId"></param>
        /// <param name="ownerId"></param>
        /// <param name="pickQty"></param>
        /// <param name="orderId"></param>
        void ScanSerailProcessBom(string bomName, string skuId, string ownerId, decimal pickQty, string orderId);


        /// <summary>
        /// 获取Pick单列表
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="ownerID"></param>
        /// <param name="fromLoc"></param>
        /// <param name="skuID"></param>
        /// <returns></returns>
        List<ShippingPickDetailQueryDTO> GetPickDetailInfos(string waveId, string ownerID, string fromLoc, string skuID, string customerid, string isshipping = "N", bool IsCheckQty = true, string isBomPick = "N");

        /// <summary>
        /// Keeps the waveId, fromLoc, ownerID order of GetWavePickBomList, which differs from
        /// GetPickDetailInfos (waveId, ownerID, fromLoc); all are strings, so swapping them
        /// compiles. It adds isBomPick (default "N") and names the location-usage list LocUsageScs
        /// rather than locUsageSc.
        /// </summary>
        List<WavePickDetailSumQueryDTO> GetWavePickSumDatas(string waveId, string fromLoc, string ownerID, string skuID, string customerid,
            string isshipping = "N", List<string> groupFields = null, List<string> LocUsageScs = null, string isBomPick = "N");
        /// <summary>
        /// 获取pick数据信息,按skuid汇总
        /// </summary>
        /// /// <param name="shippingOrderId"></param>
        /// /// <param name="bomName"></param>
        /// /// <param name="skuId"></param>
        /// <returns></returns>
        List<SonyPickQuery> GetBomPickInfoGroupBySku(string shippingOrderId, string bomName, string skuId);

        /// <summary>
        /// 设置故障登记数据
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="orderType"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="checkType"></param>
        /// <param name="bomName"></param>
        void SetProcessData(string orderId,string orderType,string ownerId, string skuId, string checkType, string bomName="");

        /// <summary>
        /// 序列号处理
        /// </summary>
        /// <param name="serialNo"></param>
        /// <param name="skuProperty"></param>
        /// <param name="checkCode"></param>
        void ProcessSerial(string serialNo, string skuProperty, string checkCode);

        /// <summary>
        /// 获取Piick信息
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuId"></param>
        /// <param name="skuProperty"></param>
        /// <returns></returns>
        List<SonyPickQuery> GetPickInfoGroupByOrderLineId(string shippingOrderId, string skuId, string skuProperty);

        /// <summary>
        /// 扫描出货数量分析
        /// </summary>
        /// <param name="scanShippedQtyStr">扫描出货数量 空格分隔 1 3</param>
        /// <returns>返回出货总数</returns>
        int ScanShippedQtyAnalysis(string scanShippedQtyStr);
        /// <summary>
        /// 按订单扫描出货
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="skuid"></param>
        /// <param name="skulot"></param>
        /// <param name="serialList"></param>
        /// <param name="qty">数量</param>
        /// <param name="IsAllZero">传0代表全部拣货</param>
        /// <param name="externalid">箱号</param>
        /// <param name="OverTimeReason">未超时原因</param>
        /// <returns>所有需要出货的订单编码（对应的散货订单）</returns>
        string ShippedBySku(string orderId, string skuid, LotAttributeDTO skulot, string qty, List<string> serialList = null, bool IsAllZero = false, string externalid = "", string OverTimeReason = "");

        /// <summary>
        /// Both serial arguments default to null, so a caller without serial data can omit them;
        /// fromSkuProperty and toSkuProperty come after transferQty, not beside fromLoc and toLoc.
        /// </summary>
        void SetTransferConfirmAndCreateMoveParam(string transactionId, string skuId, string fromLoc, string toLoc, decimal transferQty,
            string fromSkuProperty, string toSkuProperty, SerialNOQueryDTO SerialNoQueryDto = null, string serialNo = null);
        /// <summary>
        /// Takes no arguments, so the transfer data it works on can only come through
        /// SetTransferConfirmAndCreateMoveParam.
        /// </summary>
        InvTransferQueryDTO TransferConfirmAndCreateMove();

        /// <summary>
        /// Receives judgeSerialUniqueMode and isBomShipped (default false), which none of the three
        /// ScanSerialAndShippedBySku methods take as parameters.
        /// </summary>
        void SetScanSerialAndShippedBySkuPamam(string judgeSerialUniqueMode, bool isBomShipped = false);
        /// <summary>
        /// scanShippedQtyStr shares its name with the ScanShippedQtyAnalysis parameter; none of the
        /// nine parameters has a default, so every caller passes all of them.
        /// </summary>
        string ScanSerialAndShippedBySku(string orderId, string skuId, LotAttributeDTO skuLot, string fromLoc, bool isSerial, string serialNo,
           string scanShippedQtyStr, string checkCode, bool isAssignSerialShip);
        /// <summary>
        /// Parameter list is identical to ScanSerialAndShippedBySku, so the compiler cannot tell a
        /// call meant for one from a call to the other; the method name alone selects it.
        /// </summary>
        string ScanSerialAndShippedBySkuNew(string orderId, string skuId, LotAttributeDTO skuLot, string fromLoc, bool isSerial, string serialNo,
          string scanShippedQtyStr, string checkCode, bool isAssignSerialShip);
        /// <summary>
        /// Also has the same signature and string return as ScanSerialAndShippedBySku and
        /// ScanSerialAndShippedBySkuNew.
        /// </summary>
        string ScanSerialAndShippedBySkuNew2(string orderId, string skuId, LotAttributeDTO skuLot, string fromLoc, bool isSerial, string serialNo,
          string scanShippedQtyStr, string checkCode, bool isAssignSerialShip);


        /// <summary>
        /// The element type is written with its full namespace, pinning it to
        /// SCM.WMS7.DTO.Customization.Sony; SaveTempDataToShippingOrder, declared next, takes no
        /// arguments.
        /// </summary>
        void SonyBatchSaveOrderTempDatas(List<SCM.WMS7.DTO.Customization.Sony.cstms_inv_num> datas);

        /// <summary>
        /// 从临时表拆分同步数据到出库单
        /// </summary>
        /// <returns></returns>
        List<SyncResult> SaveTempDataToShippingOrder();

        /// <summary>
        /// isPicked defaults to false; this is the only member that accepts the order ids used by
        /// OneKeyReceivingByOrderIds.
        /// </summary>
        void SetOneKeyReceivingParam(List<string> orderIds, bool isPicked = false);
        /// <summary>
        /// Takes no arguments and returns its outcome as List&lt;SyncResult&gt;.
        /// </summary>
        List<SyncResult> OneKeyReceivingByOrderIds();

        /// <summary>
        /// 保存外箱和SKU
        /// </summary>
        /// <param name="shippingPackingDetailEditDTO"></param>
        /// <returns></returns>
        string SaveGroupPllentDetail(ShippingPackingDetailEditDTO shippingPackingDetailEditDTO);

        /// <summary>
        /// 保存所有SKUdetail 不保存摘要
        /// </summary>
        /// <param name="shippingPackingDetailListEditDTO"></param>
        void SaveGroupPllentSkuDetail(ShippingPackingDetailListEditDTO shippingPackingDetailListEditDTO);

        /// <summary>
        /// 删除ShippingPackingDetail表数据
        /// </summary>
        /// <param name="guidList"></param>
        /// <returns></returns>
        void DeleteGroupPllentSkuDetail(List<string> guidList);

        /// <summary>
        /// 查询未装箱SKU摘要信息,完整摘要信息，无需计算
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<VShippingPackingDetailListQueryDTO> SearchShippingPackingDetailList(SearchParameters searchParameters);

        /// <summary>
        /// 编辑摘要（前端调用）
        /// </summary>
        /// <param name="shippingPackingDetailListEditDTO"></param>
        void EditGroupPllentSkuDetail(ShippingPackingDetailListEditDTO shippingPackingDetailListEditDTO);
        /// <summary>
        /// Returns ContainerQueryDTO rows for the given SearchParameters.
        /// </summary>
        List<ContainerQueryDTO> GetContainerListByPage(SearchParameters search);

        /// <summary>
        /// 按SKU配置指定规则
        /// </summary>
        /// <param name="skuFilterList"></param>
        /// <param name="ruleId"></param>
        /// <param name="transactionId"></param>
        void CreateSkuContainerRuleBySku(List<SkuContainerRuleSkuFilterDTO> skuFilterList, string ruleId, string transactionId);

        /// <summary>
        /// Sony定制容器封装.
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <param name="pickId"></param>
        void CustomizedShippingContainer(string shippingContainerId, string pickId);

        /// <summary>
        /// Takes the same shippingContainerId as CustomizedShippingContainer, but a list of pick
        /// ids rather than one.
        /// </summary>
        void DeleteShippingContainerDetails(string shippingContainerId, List<string> pickIds);


        /// <summary>
        /// 装车追加数据添加
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="shippingContainerIds"></param>
        /// <param name="isCompleteLoad"></param>
        /// <returns></returns>
        List<SyncResult> AddLoadOrderDetails(string loadId, List<string> shippingContainerIds, bool isCompleteLoad = false);

        /// <summary>
        /// 替换SonyLoadOrder接口
        /// </summary>
        /// <param name="loadId"></param>
        /// <returns></returns>
        List<SyncResult> LoadOrderShipping(string loadId, string externalOrderId);

        /// <summary>
        /// 强制装车完成
        /// </summary>
        /// <param name="loadIds"></param>
        List<SyncResult> LoadOrderShippingByIds(List<string> loadIds);

        /// <summary>
        /// 更新装车单的物理箱型信息
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="shippingContainerCartonTypeList"></param>
        void UpdateLoadOrderCartonType(string loadId, List<ShippingContainerCartonTypeDTO> shippingContainerCartonTypeList);

        /// <summary>
        /// 出库单称重
        /// </summary>
        /// <param name="orderEditDto"></param>
        void OrderWeigh(ShippingOrderEditDTO orderEditDto);

        /// <summary>
        /// 计算波次是否匹配套规则
        /// </summary>
        /// <param name="waveQueryDtoList"></param>
        /// <returns></returns>
        List<WaveQueryDTO> CalcWaveHasSuit(List<WaveQueryDTO> waveQueryDtoList);

        /// <summary>
        /// 套关系拣货关系
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="waveId"></param>
        /// <param name="shippingContainerId"></param>
        /// <param name="pickSku"></param>
        void ShippingContainerSuitPickAttach(string customerId, string waveId, string shippingContainerId, ShippingContainerPickSkuDTO pickSku, string shippingOrderId);

        /// <summary>
        /// Same parameter list as ShippingContainerSuitPickAttach, with shippingOrderId last, after
        /// the pick DTO.
        /// </summary>
        void ShippingContainerPickAttach(string customerId, string waveId, string shippingContainerId, ShippingContainerPickSkuDTO pickSku, string shippingOrderId);

        /// <summary>
        /// Returns DoPrintDetailQueryDTO rows for the given SearchParameters.
        /// </summary>
        List<DoPrintDetailQueryDTO> SearchDoPrintDetail(SearchParameters searchParam);


        /// <summary>
        /// 返库
        /// </summary>
        /// <param name="orderId">出库单号</param>
        /// <param name="skuId">pqr</param>
        /// <param name="caseId">装箱id</param>
        /// <param name="scanShippedQtyStr">返库数量</param>
        /// <returns></returns>
        ReplenishmentScanResultDTO CTOSkuReplenishmentScan(string orderId, string skuId, string caseId, string scanShippedQtyStr);
        /// <summary>
        /// 扫描序列号返库
        /// </summary>
        /// <param name="orderId">出库单ID</param>
        /// <param name="skuId"></param>
        /// <param name="caseId">装箱Id</param>
        /// <param name="scanSerialNo">扫描序列号</param>
        /// <returns></returns>
        ReplenishmentScanResultDTO CTOSerialSkuReplenishmentScan(string orderId, string skuId, LotAttributeDTO skuLot, string caseId, string scanSerialNo);
        /// <summary>
        /// 获取Sony条码数据
        /// </summary>
        /// <returns></returns>
        List<SonyCTODataQuery> SearchCTODatas(string ctoCaseNo);

        /// <summary>
        /// 收货补全冲突数据
        /// </summary>
        /// <param name="id"></param>
        /// <param name="wh"></param>
        void ReceiptUpdateCollision(string id, SCM.RoleManage.DTO.WHConfigQueryDTO wh);

        /// <summary>
        /// Sony一键订单质量冻结
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <param name="createMode"></param>
        void ExecuteInvHold(SearchParameters searchParameters, string createMode, string operateType, string holdReasonSc = "", string holdReasonDescr = "", int maxProcessCount = 100000);

        /// <summary>
        /// Sony一键订单质量解冻
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <param name="createMode"></param>
        void ExecuteInvUnHold(SearchParameters searchParameters, string createMode, string operateType, string holdReasonSc = "", string holdReasonDescr = "", int maxProcessCount = 100000);

        /// <summary>
        /// 删除订单
        /// </summary>
        /// <param name="shippingOrderIds">订单id</param>
        List<string> DeleteShippingOrder(List<string> shippingOrderIds);

        /// <summary>
        /// 将拣货信息和订单重定向
        /// </summary>
        /// <param name="orderIds">订单id</param>
        /// <returns></returns>
        List<SyncResult> RedirectedPickInfo(List<string> orderIds);
        /// <summary>
        /// 将Bom拣货信息进行处理，应出货数量按Bom的sku总数汇总
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        List<SyncResult> ProcessBomPickInfo(List<string> orderIds);

        /// <summary>
        /// SKU货位效期信息查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<SonySkuLocPropertyDataQuery> SearchSkuLocPropertyDatas(SearchParameters search);

        /// <summary>
        /// 标准装箱整箱拣货
        /// </summary>
        /// <param name="pickId">pickId</param>
        /// <param name="fromloc"></param>
        /// <param name="pickpackuom"></param>
        /// <param name="qty"></param>
        /// <returns></returns>
        string WavePickCaseByLoc(List<string> pickId, string fromloc, string qty, string pickpackuom);


        /// <summary>
        /// Same signature as WavePickCaseByLoc. In both, qty (a string) is the third argument and
        /// pickpackuom the fourth, the reverse of the order in the WavePickCaseByLoc param tags, so
        /// positional callers must follow the declaration.
        /// </summary>
        string WavePickCaseByLocNew(List<string> pickId, string fromloc, string qty, string pickpackuom);

        /// <summary>
        /// Machining conditions are read here by SearchParameters, saved below from one
        /// MachiningConditionEditDTO and deleted by a list of ids.
        /// </summary>
        List<MachiningConditionQueryDTO> GetMachiningConditionList(SearchParameters search);
        void SaveMachiningConditionList(MachiningConditionEditDTO machiningConditionEditDTO);
        void DeleteMachiningCondition(List<string> ids);
        /// <summary>
        /// Returns List&lt;object&gt;, so callers must cast or inspect each element to use the
        /// result.
        /// </summary>
        List<object> ImportMachiningCondition(List<ImportMachiningConditionDTO> importMachiningConditionDTOs);
        List<SkuClassQueryDTO> GetSkuClassListByPage(SearchParameters search);

        void SonyCSMCSaveVasOrder(List<VasOrderEditDTO> vasOrderEditDTO);
        /// <summary>
        /// The line argument is a decimal, not an int.
        /// </summary>
        void SonyCSMCUpdateReceiptFlag(string id, decimal line, string type);
        /// <summary>
        /// Imports a list of SKU ABC rows and reports back as List&lt;SyncResult&gt;.
        /// </summary>
        List<SyncResult> BatchImportSkuABC(List<ImportSkuRuleABCDto> importSkuData);

        /// <summary>
        /// Returns a single SonyShippingBomDataQuery for one order id and suit code, not a list.
        /// </summary>
        SonyShippingBomDataQuery GetShippingBomData(string orderId, string suitCode);
        /// <summary>
        /// Returns List&lt;SonyOrderDetailDataQuery&gt;, exactly the input type of
        /// ToGroupByFieldIds, so the result can be passed straight in.
        /// </summary>
        List<SonyOrderDetailDataQuery> SearchOrderDetails(SearchParameters search);
        /// <summary>
        /// Works on the list it is given plus a list of field ids rather than on a query, and
        /// returns the same element type.
        /// </summary>
        List<SonyOrderDetailDataQuery> ToGroupByFieldIds(List<SonyOrderDetailDataQuery> data, List<string> groupFieldIds);
        /// <summary>
        /// Returns object, so the caller must know the concrete type to use the result.
        /// </summary>
        object GetProcesQuery(string procesId, string skuId);

        /// <summary>
        /// CheckFromLocIsExist and CheckSkuAndSkuProperty answer with a bool; their string ids are
        /// easy to pass in the wrong order.
        /// </summary>
        bool CheckFromLocIsExist(string TransferId, string FromLoc);
        /// <summary>
        /// transferId is lower-case here but TransferId in CheckFromLocIsExist, which matters to
        /// callers using named arguments.
        /// </summary>
        bool CheckSkuAndSkuProperty(string transferId, string FromLoc, string SkuId);
        SkuRuleQueryDTO GetSkuRuleQueryDTO(string SkuId);
        InvTransferQueryDTO GetInvTransferQueryDTO(string TransferId);
        /// <summary>
        /// Returns one bool for a whole list of InventoryTransferSerialQueryDTO.
        /// </summary>
        bool SaveInvTransferSerial(List<InventoryTransferSerialQueryDTO> invTransferSerialDTOList);
        /// <summary>
        /// Takes SkuProperty and Loc alongside the serial DTO and returns nothing.
        /// </summary>
        void SaveInvSerial(InventoryTransferSerialQueryDTO inventoryTransferSerialQueryDTO, string SkuProperty, string Loc);
        /// <summary>
        /// SerialNos is a list, but the answer is one bool for the whole set.
        /// </summary>
        bool CheckTransferSerialRuleIdsIsExist(string TransferId, string SkuId, List<string> SerialNos);
        InvTransferPickDetailQueryDTO GetInvTransferPickDetailQueryDTO(string TransferId, string SkuId);
        SkuQueryDTO GetSkuQueryDTO(string OwnerId, string SkuId);
        /// <summary>
        /// The return type is written with its full namespace, pinning it to SCM.WMS7.Model.Models.
        /// </summary>
        SCM.WMS7.Model.Models.InvLotLocLpnCaseQueryDTO GetInvLotLocLpnCaseQueryDTO(string OwnerId, string SkuId);
        List<SerialRuleInventoryTransferTypeQueryDTO> GetSerialRuleInventoryTransferTypeQueryDTOList(string SerialRuleId);
        /// <summary>
        /// Looks up serial rows by TransferId and a list of SerialIds.
        /// </summary>
        List<InventoryTransferSerialQueryDTO> GetInventoryTransferSerialQueryDTOList(string TransferId, List<string> SerialIds);

        /// <summary>
        /// ownerid comes first, then the list of skuids.
        /// </summary>
        List<SonySkuDataQuery> GetSkuInfoBySkuids(string ownerid, List<string> skuids);
        List<SonyPickDataQuery> GetShippingPickDetailListByQuery(SearchParameters queryparameters);
        List<VInvLotLocLpnCaseQueryDTO> GetInventoryListByQuery(SearchParameters queryparameters);

        /// <summary>
        /// userids defaults to null; this setter is the only member that accepts the pick detail
        /// and lot attributes that MoveBySku needs.
        /// </summary>
        void SetMoveParam(InvMovePickDetailQueryDTO invMovePickDetailParam, LotAttributeDTO skulot, List<string> userids = null);
        /// <summary>
        /// Takes no arguments and returns a string.
        /// </summary>
        string MoveBySku();
        /// <summary>
        /// Takes a list of transaction ids, whereas SetTransferConfirmAndCreateMoveParam takes one.
        /// </summary>
        List<SyncResult> CreatedInvMoveAndConfirmFromInvTransfer(List<string> transactionIds);

        /// <summary>
        /// numberNo comes before shippingid; both are strings.
        /// </summary>
        void B2CPickShipping(string numberNo, string shippingid);
        void RFB2CPickUpdateShipping(string shippingid, string casetype);
        List<B2CPickInfo> GetB2CPickInfo(SearchParameters param);

        /// <summary>
        /// Takes the receiving and serial data as separate DTOs and returns a ReceivingResult
        /// rather than void.
        /// </summary>
        ReceivingResult SerialReceiving(string receiptId, string skuId, LotAttributeDTO skuLot, string toCaseId, string toLoc, ReceivingSkuDTO receivingInfo, SerialNOQueryDTO serialInfo);

        /// <summary>
        /// Takes a CreateInvMoveOperation; InvMoveConfirm and InvMoveBomConfirm have no parameter
        /// of that type.
        /// </summary>
        void SetInvMoveOperation(CreateInvMoveOperation operation);
        /// <summary>
        /// InvMoveBomConfirm has the same parameter list; both return a single SyncResult.
        /// </summary>
        SyncResult InvMoveConfirm(string moveId, InvMovePickDetailQueryDTO pickQuery, LotAttributeDTO skuLot);

        /// <summary>
        /// Returns the entity types replenishment_advice_order and
        /// replenishment_advice_order_detail directly, not DTOs.
        /// </summary>
        List<replenishment_advice_order> SearchReplenishmentAdviceOrder(SearchParameters queryparameters);
        List<replenishment_advice_order_detail> SearchReplenishmentAdviceOrderDetail(SearchParameters queryparameters);
        /// <summary>
        /// Takes one replenishmentAdviceId and a moveType string and returns one
        /// ReplenishmentAdviceOrderDetailQueryDTO.
        /// </summary>
        ReplenishmentAdviceOrderDetailQueryDTO MoveByReplenishmentAdviceOrder(string replenishmentAdviceId, string moveType);
        List<SyncResult> CopyMoveAndDistribute(string moveId);
        /// <summary>
        /// Takes its ids as one string, unlike the List&lt;string&gt; parameters elsewhere, and the
        /// signature fixes no separator; CloseReplenishmentAdviceOrder does the same with Ids.
        /// </summary>
        List<SyncResult> ReplenishmentProposalGeneration(string ids);
        SyncResult InvMoveBomConfirm(string moveId, InvMovePickDetailQueryDTO pickQuery, LotAttributeDTO skuLot);
        /// <summary>
        /// moveType is the only argument.
        /// </summary>
        string AutoPickingMoveBySku(string moveType);
        List<SyncResult> CloseReplenishmentAdviceOrder(string Ids);
        /// <summary>
        /// SetIsAutoPicking and SetIsSearchAll each take a bool; no other member accepts these
        /// flags.
        /// </summary>
        void SetIsAutoPicking(bool isAutoPicking);
        void SetIsSearchAll(bool isSearchAll);

        /// <summary>
        /// messageDto is typed object, so any value compiles; the result is a string.
        /// </summary>
        string SaveEventLogmessage(string typeName, object messageDto);
        List<string> FilterPrintedData(List<string> orderIds, string printId);

        /// <summary>
        /// Carrier updates take ShippingOrderEditDTO here and ReceiptEditDTO below, and return
        /// nothing.
        /// </summary>
        void UpdateShippedOrderForCarrier(ShippingOrderEditDTO orderEditDto);
        void UpdateReceiptForCarrier(ReceiptEditDTO orderEditDto);

        /// <summary>
        /// No other member takes SonyWebapiOptions.
        /// </summary>
        void SetSonyWebapiOptions(SonyWebapiOptions option);
        /// <summary>
        /// isCheckOrderStatus has no default, so every caller chooses it explicitly.
        /// </summary>
        List<SyncResult> BatchCancelShippingOrder(List<string> externalOrderIds, bool isCheckOrderStatus);
        /// <summary>
        /// Same signature as FinishVasOrder.
        /// </summary>
        void DpFinishVasOrder(string vasOrderId, VasOrderReceivedReqeustDTO received);
        /// <summary>
        /// The only member taking a QueryModel, the type from the imported DynamicSearch.Model
        /// namespace; takeCount and threadCount are ints.
        /// </summary>
        void CreateInvoice(string execType, int takeCount, int threadCount, QueryModel queryModel);
    }
}
