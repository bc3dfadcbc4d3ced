using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
using UpdateTallyWorkDetailQtyDTO = SCM.WMS7.DTO.CustomsDeclaration.LORROVEX.UpdateTallyWorkDetailQtyDTO;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Customer-specific operations for receiving, stock-up, tally work orders, packing plans,
    /// review, weighing and loading. CancelPick is overloaded: the string form takes a tally work
    /// ID, and the list form takes serial cancel-pick entries. Pick the overload by argument type.
    /// </summary>
    public interface ILorrovexService
    {
        /// <summary>
        /// Packing plans and their detail rows come in as two separate lists. isAllMak defaults to
        /// true, so a caller that wants the other behaviour must pass false explicitly.
        /// </summary>
        string BatchCreateTallyPackingPlan(List<TallyWorkPackingPlanEditDTO> datas, List<TallyPackingPlanDetailEditDTO> datas2, bool isAllMak = true);

        /// <summary>
        /// Takes a batch of receipt history rows and returns a list of SyncResult, not a single
        /// status.
        /// </summary>
        List<SyncResult> ModifyReceiptHistoryData(List<ReceiptDetailHistoryEditDTO> datas);


        /// <summary>
        /// 拣货确认并创建容器
        /// </summary>
        /// <param name="orderIds">发运单ID集合</param>
        /// <param name="pickIds">拣货ID集合</param>
        /// <param name="lpn">lpn号</param>
        /// <param name="caseQty">箱数</param>
        /// <param name="weight">容器重量</param>
        /// <returns>内容器ID</returns>
        string PickConfirmAndCreateContainer(List<string> orderIds, List<string> pickIds, string lpn, int caseQty, decimal weight);

        /// <summary>
        /// 拣货确认验证箱数是否与库存冲突
        /// </summary>
        /// <param name="pickIds">拣货ID集合</param>
        /// <param name="caseQty">箱数</param>
        void PickConfirmCheckCaseQty(List<string> pickIds, int caseQty);

        /// <summary>
        /// 拣货确认验证重量
        /// </summary>
        /// <param name="orderIds">发运单ID集合</param>
        /// <param name="lpn">Lpn号</param>
        /// <param name="weight">重量</param>
        void PickConfirmCheckLpnWeightQty(List<string> orderIds, string lpn, decimal weight);

        /// <summary>
        /// 获取Lpn拣货信息
        /// </summary>
        /// <param name="orderIds">发运单ID集合</param>
        List<object> GetLpnPickInfo(List<string> orderIds);

        /// <summary>
        /// 校验发运单称重
        /// </summary>
        /// <param name="orderId">发运单ID</param>
        void ReviewCheckOrder(string orderId);

        /// <summary>
        /// 找出第一行的客户ID
        /// </summary>
        /// <param name="orderId">发运单id</param>
        string GetCustomerIdByOrderId(string orderId);
        /// <summary>
        /// 按箱复核
        /// </summary>
        /// <param name="orderIds">发运单ID集合</param>
        string ReviewByCase(List<string> orderIds, List<string> pickIds, string containerType,int caseQty);


        /// <summary>
        /// 按内容器复核
        /// </summary>
        /// <param name="orderIds">发运单ID集合</param>
        /// <param name="pickIds">拣货ID集合</param>
        /// <param name="lpn">lpn号</param>
        /// <param name="containerType">包装类型</param>
        string ReviewByLpn(List<string> orderIds, List<string> pickIds, string lpn, string containerType);

        /// <summary>
        /// 验证箱号
        /// </summary>
        /// <param name="caseNo">箱号</param>
        void CheckCaseNo(string caseNo);

        /// <summary>
        /// 搜索入库明细
        /// </summary>
        /// <param name="receiptId">ASN单ID</param>
        /// <param name="skuId">货品ID</param>
        /// <param name="poId">PoNo</param>
        List<ReceiptDetailEditDTO> SearchReceiptDetail(string receiptId, string skuId, string poId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Lpn+箱入库
        /// </summary>
        /// <param name="receiptId">asn单ID</param>
        /// <param name="lpnId">lpn号</param>
        /// <param name="caseNo">箱条码</param>
        /// <param name="skuId">货品ID</param>
        /// <param name="poId">po号</param>
        /// <param name="receivingQty">收货数量</param>
        /// <param name="isSerial">是否序列号</param>
        /// <param name="SerialDataList">序列号</param>
        void LpnCaseReceving(string receiptId, string lpnId, string caseNo, string skuId, string poId, decimal receivingQty, bool isSerial, List<ReceiptSerialDetailHistoryEditDTO> SerialDataList, LotAttributeDTO lot, string loc, LotAttributeDTO SearchLot, string businessType = "", string serialFrom = "", LpnEditDTO lpnData = null);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Lpn+箱入库(新方法)
        /// </summary>
        /// <param name="receiptId">asn单ID</param>
        /// <param name="lpnId">lpn号</param>
        /// <param name="caseNo">箱条码</param>
        /// <param name="skuId">货品ID</param>
        /// <param name="poId">po号</param>
        /// <param name="receivingQty">收货数量</param>
        /// <param name="isSerial">是否序列号</param>
        /// <param name="SerialDataList">序列号</param>
        /// <param name="loc">库位</param>
        /// <param name="lot">批属性</param>
        /// <param name="SearchLot">查询批属性值</param>
        /// <param name="businessType">业务类型</param>
        /// <param name="serialFrom">来源类型</param>
        /// <param name="lpnData">lpn数据</param>
        void LpnCaseRecevingNew(string receiptId, string lpnId, string caseNo, string skuId, string poId, decimal receivingQty, bool isSerial, List<ReceiptSerialDetailHistoryEditDTO> SerialDataList, LotAttributeDTO lot, string loc, LotAttributeDTO SearchLot, string businessType = "", string serialFrom = "", LpnEditDTO lpnData = null);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Despite the Is prefix, the result is a string, so callers read its content instead of
        /// testing a boolean.
        /// </summary>
        string IsReceivingComplete(string receiptId);
#endif

        #region 发运复核
        /// <summary>
        /// 根据Lpn获取容器信息
        /// </summary>
        /// <param name="orderId">发运单ID</param>
        /// <param name="lpn">Lpn号</param>
        List<object> GetShippingContainerInfoByLpn(string orderId, string lpn);

        /// <summary>
        /// 根据箱号获取容器信息
        /// </summary>
        /// <param name="orderId">发运单ID</param>
        /// <param name="caseId">箱码ID</param>
        List<object> GetShippingContainerInfoByCaseId(string orderId, string caseId);



        #endregion

        #region 备货&配货
        /// <summary>
        /// 获取备货发运单信息
        /// </summary>
        /// <param name="search">查询条件</param>
        List<ShippingOrderQueryDTO> GetShippingOrderStockupInfo(SearchParameters search);
        /// <summary>
        /// Returns the location codes tied to stock-up tasks for one shipping order, as plain
        /// strings.
        /// </summary>
        List<string> GetLocByUserStockupTask(string orderId);

        /// <summary>
        /// Takes no arguments, so nothing the caller passes can narrow the returned area list.
        /// </summary>
        List<string> GetUserAreaList();

        /// <summary>
        /// The return type is fully qualified, so it always comes from the Api namespace whatever
        /// else is imported.
        /// </summary>
        List<SCM.WMS7.DTO.Api.ShippingStockupDetailSkuDTO> SearchStockupByOrders(string orderId, string Loc);

        /// <summary>
        /// 按lpn数量进行备货拣选
        /// </summary>
        object StockupPick(string orderId, string loc, string lpnId, string caseId, string skuId, decimal pickQty, List<string> serials = null, string toCaseId = "");

        /// <summary>
        /// 扫描即食库存制定
        /// </summary>
        object ScanSerialStockupPick(string orderId, string skuId, string loc, List<string> serials);


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 校验SKU和箱号的关系
        /// </summary>
        object CheckSkuCase(string orderId, string skuId, string loc, string caseId, string lpnId);
#endif

        /// <summary>
        /// 获取备货或拣货信息
        /// </summary>
        /// <param name="search">查询条件</param>
        List<ShippingStockupDetailQueryDTO> SearchShippingStockupDetails(SearchParameters search);

        #endregion

        #region 出库工单

        #region 条码校验
        /// <summary>
        /// LPN 校验
        /// </summary>
        string CheckLpn(string lpnId);

        /// <summary>
        /// 条码规则校验
        /// </summary>
        void CheckBarcodeRule(string lpnId, string Ownerid, string businesstype, string Type);
        #endregion

        /// <summary>
        /// 获取箱码的相关货品信息
        /// </summary>
        List<ReceiptDetailEditDTO> CheckScanResult(string receiveType, string lpnId, string caseId, string receiptId);
        /// <summary>
        /// 校验库位是否存在
        /// </summary>
        void CheckLoc(ref string Loc);
        /// <summary>
        /// 按LPN 按箱收货
        /// </summary>
        List<ReceiptDetailEditDTO> ReceiveByLpnAndCase(string receiveType, string lpnId, List<ReceiptDetailEditDTO> list, string Loc, string receiptId, string serialFrom="");

        /// <summary>
        /// 查询工单
        /// </summary>
        List<TallyWorkOrderQueryDTO> GetTallyWorkOrders(SearchParameters searchParameters);
        /// <summary>
        /// Batch companion to GetTallyWorkOrders. It takes explicit work order IDs instead of
        /// search parameters.
        /// </summary>
        List<TallyWorkOrderQueryDTO> GetTallyWorkOrderExtends(List<string> workIds);

        /// <summary>
        /// 查询工单明细
        /// </summary>
        List<TallyWorkOrderDetailQueryDTO> GetTallyWorkOrderDetail(SearchParameters searchParameters);

        /// <summary>
        /// 查询工单装箱计划
        /// </summary>
        List<TallyWorkPackingPlanQueryDTO> GetTallyWorkOrderPackingPlan(SearchParameters searchParameters);

        /// <summary>
        /// 查询工单装箱计划明细
        /// </summary>
        List<TallyPackingPlanDetailQueryDTO> GetTallyPackingPlanDetail(SearchParameters searchParameters);

        /// <summary>
        /// 查询工单装箱实际明细
        /// </summary>
        List<TallyPackingActualDetailQueryDTO> GetTallyPackingActualDetail(SearchParameters searchParameters);

        /// <summary>
        /// 工单创建
        /// </summary>
        /// <param name="shippingOrderId">发运ID</param>
        string CreateTallyWorkOrder(string shippingOrderId);

        /// <summary>
        /// Keyed by shipping order ID, not tally work ID, the same key CreateTallyWorkOrder uses.
        /// </summary>
        string DeleteTallyWorkOrder(string shippingOrderId);

        /// <summary>
        /// 发运撤销
        /// </summary>
        /// <param name="tallyWorkId">工单ID</param>
        SyncResult RevokeOrder(string tallyWorkId);

        /// <summary>
        /// 理货撤销
        /// </summary>
        /// <param name="tallyWorkId">工单ID</param>
        SyncResult RevokeTally(string tallyWorkId);

        /// <summary>
        /// 复核撤销
        /// </summary>
        /// <param name="tallyWorkId">工单ID</param>
        SyncResult RevokeReview(string tallyWorkId);

        /// <summary>
        /// FQC撤销
        /// </summary>
        /// <param name="tallyWorkId">工单ID</param>
        SyncResult RevokeFQC(string tallyWorkId);

        /// <summary>
        /// 称重撤销
        /// </summary>
        /// <param name="tallyWorkId">工单ID</param>
        SyncResult RevokeWeight(string tallyWorkId);

        /// <summary>
        /// 按箱发运撤销
        /// </summary>
        /// <param name="caseIds">箱号集合</param>
        List<SyncResult> RevokeOrderByCase(List<string> caseIds);

        /// <summary>
        /// 按箱理货撤销
        /// </summary>
        /// <param name="caseIds">箱号集合</param>
        List<SyncResult> RevokeTallyByCase(List<string> caseIds);

        /// <summary>
        /// 按箱复核撤销
        /// </summary>
        /// <param name="caseIds">箱号集合</param>
        List<SyncResult> RevokeReviewByCase(List<string> caseIds);

        /// <summary>
        /// 按箱FQC撤销
        /// </summary>
        /// <param name="caseIds">箱号集合</param>
        List<SyncResult> RevokeFQCByCase(List<string> caseIds);

        /// <summary>
        /// 按箱称重撤销
        /// </summary>
        /// <param name="caseIds">箱号集合</param>
        List<SyncResult> RevokeWeightByCase(List<string> caseIds);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 备货
        /// </summary>
        List<SyncResult> Stockup(string tallyWorkId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 配货
        /// </summary>
        List<SyncResult> Allocate(string tallyWorkId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 拣货
        /// </summary>
        List<SyncResult> Pick(string tallyWorkId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 发运
        /// </summary>
        List<SyncResult> Shipping(string tallyWorkId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 取消备货
        /// </summary>
        List<SyncResult> CancelStockup(string tallyWorkId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 取消配货
        /// </summary>
        List<SyncResult> CancelAllocate(string tallyWorkId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 取消拣货
        /// </summary>
        List<SyncResult> CancelPick(string tallyWorkId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 取消发运
        /// </summary>
        List<SyncResult> CancelShipping(string tallyWorkId);
#endif

        /// <summary>
        /// Keyed by tally work ID and returns one SyncResult.
        /// </summary>
        SyncResult CloseTallyWorkOrder(string tallyWorkId);
        /// <summary>
        /// Counterpart to CloseTallyWorkOrder, keyed by the same tally work ID.
        /// </summary>
        SyncResult CancelCloseTallyWorkOrder(string tallyWorkId);
        /// <summary>
        /// Despite the Async prefix, this returns a plain string, not a Task, so the caller blocks
        /// until it completes.
        /// </summary>
        string AsyncTallyWorkOrder(string shippingOrderId);
        /// <summary>
        /// Carries two case type and sequence pairs: casetype with SEQ_NO, and skuCaseType with
        /// skuSeqNo. NEWCASE_ID and isspu are passed alongside them.
        /// </summary>
        void UpdateCaseType(string id, string casetype, string NEWCASE_ID, int SEQ_NO, bool isspu, string skuCaseType, int skuSeqNo);

        /// <summary>
        /// UpdateTallyWorkDetailQtyDTO resolves through the alias to the LORROVEX namespace, not to
        /// any same-named type in the other imported namespaces.
        /// </summary>
        void UpdateTallyWorkDetailQty(List<UpdateTallyWorkDetailQtyDTO> datas, string orderid);


        #endregion

        #region 出库序列号拣
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 根据发运单id 及序列号获取序列号信息
        /// </summary>
        /// <param name="OrderId">发运ID</param>
        /// <param name="SerialNo">序列号</param>
        object GetInvSerialInfo(string OrderId, string SerialNo);
#endif

        /// <summary>
        /// 取消拣货
        /// </summary>
        void CancelPick(List<SerialCancelPickDTO> SerialCancelPicks);
        #endregion

        #region 出库装箱
        /// <summary>
        /// 验证装箱计划
        /// </summary>
        /// <param name="parameters"></param>
        TallyWorkPackingPlanQueryDTO CheckPackingPlanByCase(SearchParameters parameters);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 复核，确定按重量工单产生的修改重量接口
        /// </summary>
        /// <param name="workOrderId">工单id</param>
        /// <param name="guid">Packingplan 的Guid</param>
        /// <param name="weight">重量</param>
        string UpdatePackingPlanWeight(string workOrderId, string guid, decimal weight, decimal width, decimal height, decimal length, bool isModifySize);
#endif

        /// <summary>
        /// 根据箱号校验是否存在
        /// </summary>
        TallyWorkPackingPlanQueryDTO CheckCaseExists(string CaseId);
        /// <summary>
        /// FQC校正
        /// </summary>
        /// <param name="workOrderId">工单ID</param>
        void FqcCheckConfirm(string workOrderId, string guid);

        #endregion

        #region 交接理货
        /// <summary>
        /// 扫描箱码
        /// </summary>
        List<object> ScanningCase(string CASE_ID);

        /// <summary>
        /// 扫描序列号
        /// </summary>
        List<object> ScanningSerialNo(string SerialNo, string OrderId, List<ScanningSerialNoDTO> ScanningSerialNoDTOs, string IsTally);

        /// <summary>
        /// 扫描序列号9CODE的置灰校验
        /// </summary>
        void ScanningCheck09CodeQty(string SerialNo, string OrderId, List<ScanningSerialNoDTO> ScanningSerialNoDTOs, string IsTally);

        /// <summary>
        /// 交接确认
        /// </summary>
        void TallyConfirm(List<TallyPackingConfirmDTO> ScanningInfos, string CaseId, string OrderId);

        /// <summary>
        /// 获取相关交接信息
        /// </summary>
        List<object> GetTallkedInfo(string CASE_ID, string SerialNo);
        /// <summary>
        /// The rows to remove arrive as DeleteTallyPackingDTO entries, all under the single CaseId
        /// given.
        /// </summary>
        void DeleteTallkedDetailInfo(string CaseId, List<DeleteTallyPackingDTO> Datas);
        #endregion

        #region 理货包装计划
        /// <summary>
        /// 创建装箱计划
        /// </summary>
        /// <param name="packingPlan">外包装计划</param>
        /// <param name="count">装箱计划数量</param>
        List<string> CreateTallyPackingPlan(TallyWorkPackingPlanEditDTO packingPlan, int count);

        /// <summary>
        /// 获取装箱计划明细
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        List<TallyPackingPlanDetailQueryDTO> SearchTallyPackingPlanDetail(SearchParameters searchParameters);
        /// <summary>
        /// Links one work order detail to the packing plan with the given Guid for packingQty
        /// units. The result comes back as a string.
        /// </summary>
        string CreateTallyPackingPlanDetail(TallyWorkOrderDetailEditDTO tallyWorkOrderDetail, string packingPlanGuid, decimal packingQty);

        /// <summary>
        /// 删除装箱计划
        /// </summary>
        void DeleteTallyPackingPlan(List<string> packingPlanGuids);

        /// <summary>
        /// 删除装箱计划明细
        /// </summary>
        void DeleteTallyPackingPlanDetail(List<string> packingPlanDetailGuids);

        /// <summary>
        /// 把已复核/已FQC/已FQc返回重新包装的箱转为一般箱
        /// </summary>
        void TallyPackingPlanGeneralCaseId(string workOrderId);

        /// <summary>
        /// 修改装箱计划类型(主次箱)
        /// </summary>
        /// <param name="packingPlan">装箱计划</param>
        void ModifyTallyPackingPlanCaseType(TallyWorkPackingPlanEditDTO packingPlan);

        /// <summary>
        /// 修改装箱计划
        /// </summary>
        /// <param name="packingPlan">装箱计划</param>
        void ModifyTallyPackingPlan(TallyWorkPackingPlanEditDTO packingPlan);

        /// <summary>
        /// 删除工单内所有装箱计划(不删除已确认的)
        /// </summary>
        /// <param name="workOrderId">工单ID</param>
        void DeleteTallyPackingPlanAll(string workOrderId);

        /// <summary>
        /// Works only over the packing plans and work order details passed in. Anything not in
        /// these lists takes no part.
        /// </summary>
        void AveragePacking(List<TallyWorkPackingPlanEditDTO> TallyWorkPackingPlans, List<TallyWorkOrderDetailEditDTO> tallyWorkOrderDetails);

        /// <summary>
        /// 修改装箱计划的商品箱序号(拖动修改)
        /// </summary>
        /// <param name="TallyWorkPackingPlans">装箱计划</param>
        void ModifyTallyPackingPlanSeqNo(List<TallyWorkPackingPlanEditDTO> TallyWorkPackingPlans);

        /// <summary>
        /// reviewQty is nullable, so a review can be sent without a quantity. serialNos carries
        /// scanned serials, and isNew defaults to false.
        /// </summary>
        TallyWorkPackingPlanQueryDTO PackingPlanReviewBySn(string caseId, string sn, decimal? reviewQty, List<string> serialNos, string reveiewType, bool isNew = false);

        /// <summary>
        /// 传CaseId,按全部的条码复核
        /// </summary>
        void PackingPlanOneKeyReview(string caseId);

        /// <summary>
        /// 检查复核是不是9码
        /// </summary>
        bool CheckPackingPlanIsNineCode(string caseId, string sn);
        /// <summary>
        /// 装车校验
        /// </summary>
        string CheckLoadInvNumber(List<string> loadIds);

        /// <summary>
        /// 查询理货装车计划
        /// </summary>
        List<object> GetPlanDetails(List<string> loadIds);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 查询理货装车发运
        /// </summary>
        List<LoadOrderDetailQueryDTO> GetLoadOrderDetailsSummary(List<string> loadIds, string vinNumber, PageInfo pageInfo);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 理货直发 - 批量装车
        /// </summary>
        int ShippingContainerBatchLoad(List<string> loadIds, string vinNumber, string containerId, bool isCompleteLoad = false);
#endif

        /// <summary>
        /// 理货直发 - 手工装车完成
        /// </summary>
        string LoadOrderCompleted(List<string> loadIds, string loadStatus);

        /// <summary>
        /// 理货直发 - 已发运
        /// </summary>
        string LoadOrderShippinged(List<string> loadIds);

        /// <summary>
        /// 上架检查箱号
        /// </summary>
        string PutawayCheckCase(string caseId);

        /// <summary>
        /// 上架
        /// </summary>
        string PutawayCheck(List<string> caseIds, string loc);


        #endregion
        /// <summary>
        /// Totals for one LPN and case within one receipt. The result is an untyped object, so
        /// callers inspect it at runtime.
        /// </summary>
        object SeachScanLpnCaseTotalQty(string receiptId, string lpnId, string caseId);

        /// <summary>
        /// 类CJBS中的SearchShippingPickDetail方法
        /// </summary>
        List<ShippingPickDetailQueryDTO> SearchShippingPickDetail(SearchParameters searchParameters);

        /// <summary>
        /// Returns an untyped object for the LPN, so the caller must know its shape.
        /// </summary>
        object GetReceivingLpnInfo(string lpn);

        /// <summary>
        /// 手持-收货-解析-解析货品
        /// </summary>
        string AnalysisSkuId(string receiptId, string ownerId, string skuId);

        /// <summary>
        /// Takes a bare Id and returns a string. Like AsyncTallyWorkOrder, it is synchronous
        /// despite the prefix.
        /// </summary>
        string AsyncToTallyWorkOrder(string Id);

        /// <summary>
        /// The load order is identified by extId and udf10Loadorderid, followed by vehicle, driver
        /// and equipment fields. All are plain strings, so none is optional by type.
        /// </summary>
        void UpdateLoadOrderTransport(string extId, string udf10Loadorderid, string vinNumber, string driverName, string driverTel, string equipmentype);

        /// <summary>
        /// One TaskAssignmentEditDTO in, a list of SyncResult out.
        /// </summary>
        List<SyncResult> SaveTaskAssignment(TaskAssignmentEditDTO dto);

        /// <summary>
        /// IsOnlySaveUdf has no default, so every caller must state it explicitly.
        /// </summary>
        SyncResult SaveTallyOrder(TallyWorkOrderEditDTO dto, bool IsOnlySaveUdf);

        /// <summary>
        /// Multi-receipt pre-check: the receipt IDs come as a list, unlike the single-receipt
        /// receiving members.
        /// </summary>
        List<ReceiptDetailEditDTO> ReceivingPreCheck(List<string> receiptIds, string lpnId, string caseId, string businessType);

        /// <summary>
        /// Looks up several serial numbers across several receipts in one call.
        /// </summary>
        List<object> ScanSerialNO(List<string> receiptIds, List<string> SerialNos);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Multi-receipt form of LpnCaseReceving. Its parameter order differs: loc and lpn come
        /// first, and receiveqty follows isserial. Positional calls cannot be copied from the
        /// single-receipt form.
        /// </summary>
        void BatchLpnCaseReceiveing(string loc, string lpn, string caseid, string skuid, string poId, bool isserial, decimal receiveqty, List<string> receiptids, List<string> SerialNos, LotAttributeDTO lot, LotAttributeDTO SearchLot, string businessType = "", string serialFrom = "");
#endif

        /// <summary>
        /// List-based sibling of AnalysisSkuId, covering several receipts at once.
        /// </summary>
        string AnalysisSku(List<string> receiptId, string ownerId, string skuId);

        /// <summary>
        /// Keyed by tally work ID and returns nothing, so callers re-read the order to see its
        /// status.
        /// </summary>
        void RefreshOrderStatus(string tallyWorkId);

        /// <summary>
        /// Defaults are empty operationtype and operationname, with operationstatus and isCommit
        /// both true. Callers needing other values must pass them.
        /// </summary>
        void AddTallyWorkOrderOperation(string inventoryid, string operationpar, string operationlog, string operationtype = "", bool operationstatus = true, string operationname = "", bool isCommit = true);

        /// <summary>
        /// Reads entries by the same inventoryid that AddTallyWorkOrderOperation writes under.
        /// </summary>
        List<InventoryOperationEditDTO> PartialGetTallyWorkOrderOperation(string inventoryid);

        List<InvMoveQueryDTO> SearchInvMoveOrder(SearchParameters searchParameters);

        /// <summary>
        /// Returns untyped rows for the move pick details that match the search.
        /// </summary>
        List<object> SearchMovePickDetailByQuery(SearchParameters searchParameters);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Every guid in the list goes to the same toLoc, toLpnId and toCaseId. Separate
        /// destinations need separate calls.
        /// </summary>
        void MovePickDetailConfirm(string moveId, List<string> guids, string toLoc, string toLpnId, string toCaseId);
#endif

        /// <summary>
        /// workStatus is an integer status code, and the check spans the work order that caseId
        /// belongs to.
        /// </summary>
        bool CheckCurrentWorkOrderAllCaseAction(string caseId, int workStatus);

        /// <summary>
        /// Keyed by receipt ID and returns nothing, so the caller gets no ID for the order created.
        /// </summary>
        void CreateShippingOrderForDamageSku(string receiptId);

        /// <summary>
        /// ids is a single string, not a list, so several IDs must be packed into it. reason and
        /// resonDes travel alongside.
        /// </summary>
        void IsolateInvSerials(string ids, string reason, string resonDes);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Takes the same string-based ids, reason and description as IsolateInvSerials.
        /// </summary>
        void CancelIsolateInvSerials(string ids, string reason, string resonDes);
#endif

        /// <summary>
        /// Weight and volume arrive as the Api WeighingVolumeDTO, fully qualified to avoid clashing
        /// with other imports.
        /// </summary>
        void UpdateCaseContainerWithWeight(string caseId, SCM.WMS7.DTO.Api.WeighingVolumeDTO weighingVolume);

        /// <summary>
        /// Tally-stage package number scan. It has the same parameters as ScanningPkgNoByReview,
        /// and the caller chooses by stage.
        /// </summary>
        void ScanningPkgNoByTally(string caseId, string serialNo, string pkgNo);

        /// <summary>
        /// Review-stage counterpart of ScanningPkgNoByTally, with identical parameters.
        /// </summary>
        void ScanningPkgNoByReview(string caseId, string serialNo, string pkgNo);

        /// <summary>
        /// Same parameters as TallyConfirm. The two are separate entry points, and the caller
        /// chooses which to use.
        /// </summary>
        void TallyConfirmNew(List<TallyPackingConfirmDTO> ScanningInfos, string CaseId, string OrderId);
    }


}
