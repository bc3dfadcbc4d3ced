using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Contract for one customer's tally, packing-plan, receiving, stock-up, review and loading
    /// operations. Most string returns carry a result or message text rather than throwing, while
    /// the void "Check" members report failure by throwing.
    /// </summary>
    public interface ILorrovexService
    {
        /// <summary>
        /// 批量创建理货计划
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="datas2"></param>
        /// <param name="isAllMak"></param>
        /// <returns></returns>
        string BatchCreateTallyPackingPlan(List<TallyWorkPackingPlanEditDTO> datas, List<TallyPackingPlanDetailEditDTO> datas2, bool isAllMak = true);
        /// <summary>
        /// 修改已收货历史数据
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        List<SyncResult> ModifyReceiptHistoryData(List<ReceiptDetailHistoryEditDTO> datas);

        /// <summary>
        /// 空托拣货确认或者原托拣货确认
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="pickIds"></param>
        /// <param name="lpn"></param>
        /// <param name="caseQty"></param>
        /// <param name="weight"></param>
        /// <returns></returns>
        string PickConfirmAndCreateContainer(List<string> orderIds, List<string> pickIds, string lpn, int caseQty, decimal weight);

        /// <summary>
        /// 拣货确认确认验证
        /// </summary>
        /// <param name="pickIds"></param>
        /// <param name="caseQty"></param>
        void PickConfirmCheckCaseQty(List<string> pickIds, int caseQty);

        /// <summary>
        /// 验证lpn对应计量数是否一致
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="lpn"></param>
        /// <param name="weight"></param>
        void PickConfirmCheckLpnWeightQty(List<string> orderIds, string lpn, decimal weight);

        /// <summary>
        /// 获取Lpn拣货托盘拣货数量集计量数
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        List<object> GetLpnPickInfo(List<string> orderIds);

        /// <summary>
        /// 订单复核验证订单类型币种
        /// </summary>
        /// <param name="orderId"></param>
        void ReviewCheckOrder(string orderId);

        /// <summary>
        /// 根据订单id获取客户
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        string GetCustomerIdByOrderId(string orderId);
        /// <summary>
        /// 按箱复核
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="pickIds"></param>
        /// <param name="containerType"></param>
        /// <param name="caseQty"></param>
        /// <returns></returns>
        string ReviewByCase(List<string> orderIds, List<string> pickIds, string containerType, int caseQty);
        /// <summary>
        /// 按托盘复核
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="pickIds"></param>
        /// <param name="lpn"></param>
        /// <param name="containerType"></param>
        /// <returns></returns>
        string ReviewByLpn(List<string> orderIds, List<string> pickIds, string lpn, string containerType);
        /// <summary>
        /// 检验箱号是否唯一
        /// </summary>
        /// <param name="caseNo"></param>
        void CheckCaseNo(string caseNo);

        /// <summary>
        /// 根据收货单，物料，po查询收货明细
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="poId"></param>
        /// <returns></returns>
        List<ReceiptDetailEditDTO> SearchReceiptDetail(string receiptId, string skuId, string poId);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 根据行项次，数量、lpncase收货
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lpnId"></param>
        /// <param name="caseNo"></param>
        /// <param name="skuId"></param>
        /// <param name="poId"></param>
        /// <param name="receivingQty"></param>
        /// <param name="isSerial"></param>
        /// <param name="SerialDataList"></param>
        /// <param name="lot"></param>
        /// <param name="loc"></param>
        /// <param name="SearchLot"></param>
        /// <param name="businessType"></param>
        /// <param name="serialFrom"></param>
        /// <param name="lpnData"></param>
        void LpnCaseReceving(string receiptId, string lpnId, string caseNo, string skuId, string poId, decimal receivingQty, bool isSerial, List<ReceiptSerialDetailHistoryEditDTO> SerialDataList, LotAttributeDTO lot, string loc, LotAttributeDTO SearchLot, string businessType = "", string serialFrom = "", LpnEditDTO lpnData = null);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 新版lpncase收货接口-解决部分缺陷
        /// </summary>
        void LpnCaseRecevingNew(string receiptId, string lpnId, string caseNo, string skuId, string poId, decimal receivingQty, bool isSerial, List<ReceiptSerialDetailHistoryEditDTO> SerialDataList, LotAttributeDTO lot, string loc, LotAttributeDTO SearchLot, string businessType = "", string serialFrom = "", LpnEditDTO lpnData = null);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 是否收货完成
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        string IsReceivingComplete(string receiptId);
#endif
        /// <summary>
        /// 按出货订单和lpn获取是否需要扫箱箱号和是否需要校验批次、货值信息
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="lpn"></param>
        /// <returns></returns>
        List<object> GetShippingContainerInfoByLpn(string orderId, string lpn);

        /// <summary>
        /// 按订单和箱号获取是否需要扫描lpn和校装数量
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="caseId"></param>
        /// <returns></returns>
        List<object> GetShippingContainerInfoByCaseId(string orderId, string caseId);
        /// <summary>
        /// 备货查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<ShippingOrderQueryDTO> GetShippingOrderStockupInfo(SearchParameters search);
        /// <summary>
        /// 按订单获取波次明细里用户分仓里对应的库位
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        List<string> GetLocByUserStockupTask(string orderId);
        /// <summary>
        /// 获取登陆用户绑定的区域集合
        /// </summary>
        /// <returns></returns>
        List<string> GetUserAreaList();
        /// <summary>
        /// 根据区域、出货订单查询出货备货单
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="Loc"></param>
        /// <returns></returns>
        List<SCM.WMS7.DTO.Api.ShippingStockupDetailSkuDTO> SearchStockupByOrders(string orderId, string Loc);
        /// <summary>
        /// 出货单备货拣货(拣货区)
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="loc"></param>
        /// <param name="lpnId"></param>
        /// <param name="caseId"></param>
        /// <param name="skuId"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        object StockupPick(string orderId, string loc, string lpnId, string caseId,
            string skuId, decimal pickQty, List<string> serials = null, string toCaseId = "");

        /// <summary>
        /// 按出货单扫描序列号拣货(拣货区)
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="loc"></param>
        /// <param name="skuId"></param>
        /// <param name="serials"></param>
        /// <returns></returns>
        object ScanSerialStockupPick(string orderId, string skuId, string loc, List<string> serials);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 备货自动拣货(拣货区)
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="skuId"></param>
        /// <param name="caseId"></param>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        object CheckSkuCase(string orderId, string skuId, string loc, string caseId, string lpnId);
#endif
        /// <summary>
        /// 查询出货备货明细
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<ShippingStockupDetailQueryDTO> SearchShippingStockupDetails(SearchParameters search);
        /// <summary>
        /// 检测贴标备料获取的LPN编码在贴标的时候出现不存在无库存的或锁定报错问题
        /// </summary>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        string CheckLpn(string lpnId);
        /// <summary>
        /// 扫描lpnId 校验扫描规则
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="Ownerid"></param>
        /// <param name="businesstype"></param>
        /// <param name="Type"></param>
        void CheckBarcodeRule(string lpnId, string Ownerid, string businesstype, string Type);
        /// <summary>
        /// 检验条码并且获取收货明细
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="caseId"></param>
        /// <returns></returns>
        List<ReceiptDetailEditDTO> CheckScanResult(string receiveType, string lpnId, string caseId, string receiptId);
        /// <summary>
        /// 校验库位
        /// </summary>
        /// <param name="Loc"></param>
        void CheckLoc(ref string Loc);
        /// <summary>
        /// 按LPN和CASE帮码收货
        /// </summary>
        /// <param name="list"></param>
        /// <param name="Loc"></param>
        List<ReceiptDetailEditDTO> ReceiveByLpnAndCase(string receiveType, string lpnId, List<ReceiptDetailEditDTO> list, string Loc, string receiptId, string serialFrom = "");
        /// <summary>
        /// 查询理货单
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<TallyWorkOrderQueryDTO> GetTallyWorkOrders(SearchParameters searchParameters);
        /// <summary>
        /// 获取理货单扩展表数据
        /// </summary>
        /// <param name="workIds">理货单guid</param>
        /// <returns></returns>
        List<TallyWorkOrderQueryDTO> GetTallyWorkOrderExtends(List<string> workIds);
        /// <summary>
        /// 查询理货详细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<TallyWorkOrderDetailQueryDTO> GetTallyWorkOrderDetail(SearchParameters searchParameters);
        /// <summary>
        /// 查询拟打计划
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<TallyWorkPackingPlanQueryDTO> GetTallyWorkOrderPackingPlan(SearchParameters searchParameters);
        /// <summary>
        /// 查询拟打计划明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<TallyPackingPlanDetailQueryDTO> GetTallyPackingPlanDetail(SearchParameters searchParameters);
        /// <summary>
        /// 查询拟打实际明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<TallyPackingActualDetailQueryDTO> GetTallyPackingActualDetail(SearchParameters searchParameters);
        #region 操作

        /// <summary>
        /// 创建理货单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        string CreateTallyWorkOrder(string shippingOrderId);
        /// <summary>
        /// 删除理货单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        string DeleteTallyWorkOrder(string shippingOrderId);
        #region 反确认

        /// <summary>
        /// 撤销下单
        /// </summary>
        /// <param name="tallyWorkId"></param>
        SyncResult RevokeOrder(string tallyWorkId);
        /// <summary>
        /// 撤销理货
        /// </summary>
        /// <param name="tallyWorkId"></param>
        SyncResult RevokeTally(string tallyWorkId);
        /// <summary>
        /// 撤销复核
        /// </summary>
        /// <param name="tallyWorkId"></param>
        SyncResult RevokeReview(string tallyWorkId);
        /// <summary>
        /// 撤销复核
        /// </summary>
        /// <param name="tallyWorkId"></param>
        SyncResult RevokeFQC(string tallyWorkId);
        /// <summary>
        /// 撤销复重
        /// </summary>
        /// <param name="tallyWorkId"></param>
        SyncResult RevokeWeight(string tallyWorkId);
        /// <summary>
        /// 按箱撤销下单
        /// </summary>
        /// <param name="caseIds"></param>
        /// <returns></returns>
        List<SyncResult> RevokeOrderByCase(List<string> caseIds);
        /// <summary>
        /// 按箱撤销理货
        /// </summary>
        /// <param name="caseIds"></param>
        /// <returns></returns>
        List<SyncResult> RevokeTallyByCase(List<string> caseIds);
        /// <summary>
        /// 按箱撤销复核
        /// </summary>
        /// <param name="caseIds"></param>
        /// <returns></returns>
        List<SyncResult> RevokeReviewByCase(List<string> caseIds);
        /// <summary>
        /// 按箱撤销复核
        /// </summary>
        /// <param name="caseIds"></param>
        /// <returns></returns>
        List<SyncResult> RevokeFQCByCase(List<string> caseIds);
        /// <summary>
        /// 按箱撤销复重
        /// </summary>
        /// <param name="caseIds"></param>
        /// <returns></returns>
        List<SyncResult> RevokeWeightByCase(List<string> caseIds);
        #endregion

        #region 步骤

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 备货
        /// </summary>
        /// <param name="tallyWorkId"></param>
        /// <returns></returns>
        List<SyncResult> Stockup(string tallyWorkId);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 分配
        /// </summary>
        /// <param name="tallyWorkId"></param>
        /// <returns></returns>
        List<SyncResult> Allocate(string tallyWorkId);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 拣货
        /// </summary>
        /// <param name="tallyWorkId"></param>
        /// <returns></returns>
        List<SyncResult> Pick(string tallyWorkId);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 出货
        /// </summary>
        /// <param name="tallyWorkId"></param>
        /// <returns></returns>
        List<SyncResult> Shipping(string tallyWorkId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 撤销备货
        /// </summary>
        /// <param name="tallyWorkId"></param>
        /// <returns></returns>
        List<SyncResult> CancelStockup(string tallyWorkId);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 撤销分配
        /// </summary>
        /// <param name="tallyWorkId"></param>
        /// <returns></returns>
        List<SyncResult> CancelAllocate(string tallyWorkId);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 撤销拣货
        /// </summary>
        /// <param name="tallyWorkId"></param>
        /// <returns></returns>
        List<SyncResult> CancelPick(string tallyWorkId);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 撤销出货
        /// </summary>
        /// <param name="tallyWorkId"></param>
        /// <returns></returns>
        List<SyncResult> CancelShipping(string tallyWorkId);
#endif

        /// <summary>
        /// 总单关闭
        /// </summary>
        /// <param name="tallyWorkId"></param>
        /// <returns></returns>
        SyncResult CloseTallyWorkOrder(string tallyWorkId);

        /// <summary>
        /// 总单反关闭
        /// </summary>
        /// <param name="tallyWorkId"></param>
        /// <returns></returns>
        SyncResult CancelCloseTallyWorkOrder(string tallyWorkId);
        #endregion
        /// <summary>
        /// 异步创建理货单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        string AsyncTallyWorkOrder(string shippingOrderId);
        /// <summary>
        /// Changes the case type of one packing-plan record. The caller supplies both the new case
        /// values and the SKU-level case type and sequence number. The isspu flag selects which
        /// pair applies to the update.
        /// </summary>
        void UpdateCaseType(string id, string casetype,string NEWCASE_ID,int SEQ_NO,bool isspu,string skuCaseType, int skuSeqNo);
        /// <summary>
        /// 针对创建理货单时，调整箱型价格
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="orderid"></param>
        void UpdateTallyWorkDetailQty(List<UpdateTallyWorkDetailQtyDTO> datas, string orderid);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 扫描序列号返回理货明细
        /// </summary>
        /// <param name="OrderId"></param>
        /// <param name="SerialNo"></param>
        /// <returns></returns>
        object GetInvSerialInfo(string OrderId, string SerialNo);
#endif

        /// <summary>
        /// 序列号另产品取消拣货
        /// </summary>
        /// <param name="SerialCancelPicks"></param>
        void CancelPick(List<SerialCancelPickDTO> SerialCancelPicks);

        #region 箱打计划
        /// <summary>
        /// 检测箱是否存在，并获取密度
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        TallyWorkPackingPlanQueryDTO CheckPackingPlanByCase(SearchParameters parameters);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 更新箱的重量
        /// </summary>
        /// <param name="weight"></param>
        string UpdatePackingPlanWeight(string workOrderId, string guid, decimal weight,decimal width,decimal height,decimal length,bool isModifySize);
#endif
        /// <summary>
        /// 校验箱型是否存在并获取数据
        /// </summary>
        /// <param name="CaseId"></param>
        /// <returns></returns>
        TallyWorkPackingPlanQueryDTO CheckCaseExists(string CaseId);

        /// <summary>
        /// 箱问题重打
        /// </summary>
        /// <param name="workOrderId"></param>
        /// <param name="guid"></param>
        void FqcCheckConfirm(string workOrderId, string guid);
        /// <summary>
        /// 扫描箱号
        /// </summary>
        /// <param name="CASE_ID"></param>
        /// <returns></returns>
        List<object> ScanningCase(string CASE_ID);

        /// <summary>
        /// 扫描9位序列号，必须为序列号产品
        /// </summary>
        /// <param name="SerialNo"></param>
        /// <param name="OrderId"></param>
        /// <param name="ScanningSerialNoDTOs"></param>
        /// <returns></returns>
        List<object> ScanningSerialNo(string SerialNo, string OrderId, List<ScanningSerialNoDTO> ScanningSerialNoDTOs, string IsTally);

        /// <summary>
        /// Checks the scanned quantity for a serial number against the order, using the same inputs
        /// as ScanningSerialNo. Callers may run it before that method so a mismatch stops the scan
        /// before any data is returned.
        /// </summary>
        void ScanningCheck09CodeQty(string SerialNo, string OrderId, List<ScanningSerialNoDTO> ScanningSerialNoDTOs, string IsTally);

        /// <summary>
        /// 理货确认
        /// </summary>
        /// <param name="ScanningInfos"></param>
        /// <param name="CaseId"></param>
        /// <param name="OrderId"></param>
        void TallyConfirm(List<TallyPackingConfirmDTO> ScanningInfos, string CaseId, string OrderId);
        /// <summary>
        /// 查询已理货
        /// </summary>
        /// <param name="CASE_ID">箱号</param>
        /// <param name="SerialNo">序列号</param>
        /// <returns></returns>
        List<object> GetTallkedInfo(string CASE_ID, string SerialNo);
        /// <summary>
        /// 删除已理货信息
        /// </summary>
        /// <param name="CaseId"></param>
        /// <param name="Datas"></param>
        void DeleteTallkedDetailInfo(string CaseId, List<DeleteTallyPackingDTO> Datas);

        /// <summary>
        /// 创建拟打计划
        /// </summary>
        /// <param name="packingPlan"></param>
        /// <param name="count"></param>
        /// <returns>拟打计划guid</returns>
        List<string> CreateTallyPackingPlan(TallyWorkPackingPlanEditDTO packingPlan, int count);

        /// <summary>
        /// 查询拟打计划明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<TallyPackingPlanDetailQueryDTO> SearchTallyPackingPlanDetail(SearchParameters searchParameters);

        /// <summary>
        /// 创建拟打计划明细
        /// </summary>
        /// <param name="tallyWorkOrderDetail"></param>
        /// <param name="packingPlanGuid"></param>
        /// <param name="packingQty"></param>
        /// <returns></returns>
        string CreateTallyPackingPlanDetail(TallyWorkOrderDetailEditDTO tallyWorkOrderDetail, string packingPlanGuid, decimal packingQty);
        /// <summary>
        /// 删除拟打计划
        /// </summary>
        /// <param name="packingPlanGuids"></param>
        public void DeleteTallyPackingPlan(List<string> packingPlanGuids);
        /// <summary>
        /// 删除拟打计划明细
        /// </summary>
        /// <param name="packingPlanDetailGuids"></param>
        public void DeleteTallyPackingPlanDetail(List<string> packingPlanDetailGuids);
        /// <summary>
        /// 拟打计划通用箱号
        /// </summary>
        /// <param name="workOrderId"></param>
        public void TallyPackingPlanGeneralCaseId(string workOrderId);
        /// <summary>
        /// 修改拟打计划箱型
        /// </summary>
        /// <param name="packingPlan"></param>
        void ModifyTallyPackingPlanCaseType(TallyWorkPackingPlanEditDTO packingPlan);
        /// <summary>
        /// 修改拟打计划
        /// </summary>
        /// <param name="packingPlan"></param>
        void ModifyTallyPackingPlan(TallyWorkPackingPlanEditDTO packingPlan);
        /// <summary>
        /// 删除理货工作的所有拟打计划
        /// </summary>
        /// <param name="workOrderId"></param>
        public void DeleteTallyPackingPlanAll(string workOrderId);
        /// <summary>
        /// 平均装箱
        /// </summary>
        public void AveragePacking(List<TallyWorkPackingPlanEditDTO> TallyWorkPackingPlans, List<TallyWorkOrderDetailEditDTO> tallyWorkOrderDetails);
        /// <summary>
        /// 修改拟打计划套数
        /// </summary>
        public void ModifyTallyPackingPlanSeqNo(List<TallyWorkPackingPlanEditDTO> TallyWorkPackingPlans);
        /// <summary>
        /// 扫描序列号进行复核，非序列号产品时可传序列号为空，非空时生成理货实际数据
        /// </summary>
        /// <param name="caseId">箱</param>
        /// <param name="sn">序列号</param>
        /// <returns></returns>
        TallyWorkPackingPlanQueryDTO PackingPlanReviewBySn(string caseId, string sn, decimal? reviewQty, List<string> serialNos,string reveiewType,bool isNew = false);
        /// <summary>
        /// 一键复核
        /// </summary>
        /// <param name="caseId">箱号</param>
        void PackingPlanOneKeyReview(string caseId);
        /// <summary>
        /// Reports whether the given serial number, scanned into this case, is one of the
        /// nine-character codes that ScanningSerialNo requires for serial-numbered products.
        /// </summary>
        bool CheckPackingPlanIsNineCode(string caseId, string sn);
        /// <summary>
        /// 确认装车
        /// </summary>
        /// <param name="loadIds"></param>
        /// <returns></returns>
        string CheckLoadInvNumber(List<string> loadIds);
        /// <summary>
        /// 按识别号检测拣货装车数量
        /// </summary>
        /// <param name="loadIds"></param>
        /// <returns></returns>
        List<object> GetPlanDetails(List<string> loadIds);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// ode按识别号分类
        /// </summary>
        /// <param name="loadIds"></param>
        /// <param name="vinNumber"></param>
        /// <param name="pageInfo"></param>
        /// <returns></returns>
        List<LoadOrderDetailQueryDTO> GetLoadOrderDetailsSummary(List<string> loadIds, string vinNumber, PageInfo pageInfo);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Loads containers for the given load orders onto one vehicle and returns an int count.
        /// When isCompleteLoad is true, the call also marks the load as finished rather than only
        /// recording the containers.
        /// </summary>
        int ShippingContainerBatchLoad(List<string> loadIds, string vinNumber, string containerId, bool isCompleteLoad = false);
#endif
        /// <summary>
        /// Sets the given load orders to the supplied load status and returns result text.
        /// </summary>
        string LoadOrderCompleted(List<string> loadIds, string loadStatus);
        /// <summary>
        /// Moves the given load orders to the shipped state and returns result text.
        /// </summary>
        string LoadOrderShippinged(List<string> loadIds);

        #endregion
        #endregion



        /// <summary>
        /// Checks that a case can be put away. Callers validate each case here before passing the
        /// list to PutawayCheck with a target location.
        /// </summary>
        string PutawayCheckCase(string caseId);
        /// <summary>
        /// Validates putting the given cases away into one location and returns result text.
        /// </summary>
        string PutawayCheck(List<string> caseIds, string loc);

        //根据Lpn/case获取收货明细表
        object SeachScanLpnCaseTotalQty(string receiptId, string lpnId, string caseId);
        //查询拣货明细
        List<ShippingPickDetailQueryDTO> SearchShippingPickDetail(SearchParameters searchParameters);
        /// <summary>
        /// Returns receiving information for the scanned pallet (LPN).
        /// </summary>
        object GetReceivingLpnInfo(string lpn);
        /// <summary>
        /// Resolves the scanned skuId for one receipt and owner. AnalysisSku does the same across
        /// several receipts.
        /// </summary>
        string AnalysisSkuId(string receiptId, string ownerId, string skuId);
        /// <summary>
        /// Pushes the record with this Id into a tally work order. This differs from
        /// AsyncTallyWorkOrder, which starts from a shipping order id.
        /// </summary>
        string AsyncToTallyWorkOrder(string Id);
        /// <summary>
        /// Writes the vehicle, driver and equipment details onto the load order found by its
        /// external id and load-order field.
        /// </summary>
        void UpdateLoadOrderTransport(string extId, string udf10Loadorderid, string vinNumber, string driverName, string driverTel, string equipmentype);


        /// <summary>
        /// Saves a task assignment and returns one SyncResult per affected item, so partial success
        /// is reported per record.
        /// </summary>
        List<SyncResult> SaveTaskAssignment(TaskAssignmentEditDTO dto);

        /// <summary>
        /// 保存理货单
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="IsOnlySaveUdf">只保存UDF字段</param>
        /// <returns></returns>
        SyncResult SaveTallyOrder(TallyWorkOrderEditDTO dto,bool IsOnlySaveUdf);
        /// <summary>
        /// 预检查
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="businessType"></param>
        /// <returns></returns>
        List<ReceiptDetailEditDTO> ReceivingPreCheck(List<string> receiptIds, string lpnId, string caseId, string businessType);
        /// <summary>
        /// 扫描序列号
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="SerialNos"></param>
        List<object> ScanSerialNO(List<string> receiptIds, List<string> SerialNos);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Receives one LPN or case across several receipts at once. When isserial is true,
        /// SerialNos supply the units. Otherwise receiveqty does.
        /// </summary>
        void BatchLpnCaseReceiveing(string loc, string lpn, string caseid, string skuid, string poId, bool isserial, decimal receiveqty, List<string> receiptids, List<string> SerialNos, LotAttributeDTO lot, LotAttributeDTO SearchLot, string businessType = "", string serialFrom = "");
#endif
        /// <summary>
        /// Multi-receipt variant of AnalysisSkuId.
        /// </summary>
        public string AnalysisSku(List<string> receiptId, string ownerId, string skuId);
        /// <summary>
        /// Recomputes the tally work order's status from its current steps. Run it after any step
        /// or revoke operation changes progress.
        /// </summary>
        void RefreshOrderStatus(string tallyWorkId);

        /// <summary>
        /// 理货单操作日志新增方法
        /// </summary>
        /// <param name="inventoryid"></param>
        /// <param name="operationpar"></param>
        /// <param name="operationlog"></param>
        /// <param name="operationtype"></param>
        void AddTallyWorkOrderOperation(string inventoryid, string operationpar, string operationlog, string operationtype = "", bool operationstatus = true, string operationname = "", bool isCommit = true);
        /// <summary>
        /// 理货单操作日志分页查询
        /// </summary>
        /// <param name="inventoryid"></param>
        /// <returns></returns>
        List<InventoryOperationEditDTO> PartialGetTallyWorkOrderOperation(string inventoryid);


        /// <summary>
        /// 查询拣货详情
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<InvMoveQueryDTO> SearchInvMoveOrder(SearchParameters searchParameters);
        /// <summary>
        /// Returns untyped rows for move pick details. Callers must know the column shape.
        /// </summary>
        List<object> SearchMovePickDetailByQuery(SearchParameters searchParameters);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 拣货详情确认
        /// </summary>
        /// <param name="moveId"></param>
        /// <param name="guids"></param>
        /// <param name="toLoc"></param>
        /// <param name="toLpnId"></param>
        /// <param name="toCaseId"></param>
        void MovePickDetailConfirm(string moveId, List<string> guids, string toLoc, string toLpnId, string toCaseId);
#endif

        /// <summary>
        /// 判断当前工作状态下是否该箱的所有任务都完成
        /// </summary>
        /// <param name="caseId">箱号</param>
        /// <param name="workStatus">工作状态：1理货，2复核，3复重</param>
        /// <returns></returns>
        bool CheckCurrentWorkOrderAllCaseAction(string caseId, int workStatus);
        /// <summary>
        /// 生成破损出库单到线外仓
        /// </summary>
        /// <param name="receiptId"></param>
        void CreateShippingOrderForDamageSku(string receiptId);

        /// <summary>
        /// 隔离序列号库存
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="reason"></param>
        /// <param name="resonDes"></param>
        void IsolateInvSerials(string ids, string reason, string resonDes);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 取消序列号库存隔离
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="reason"></param>
        /// <param name="resonDes"></param>
        void CancelIsolateInvSerials(string ids, string reason, string resonDes);
#endif

        /// <summary>
        /// 关闭总单时更新箱容器体积重量
        /// </summary>
        /// <param name="caseId"></param>
        /// <param name="weighingVolume"></param>
        /// <returns></returns>
        void UpdateCaseContainerWithWeight(string caseId, SCM.WMS7.DTO.Api.WeighingVolumeDTO weighingVolume);

        /// <summary>
        /// 理货扫描集包条码
        /// </summary>
        /// <param name="caseId"></param>
        /// <param name="serialNo"></param>
        /// <param name="pkgNo"></param>
        void ScanningPkgNoByTally(string caseId, string serialNo, string pkgNo);

        /// <summary>
        /// 复核扫描集包条码
        /// </summary>
        /// <param name="caseId"></param>
        /// <param name="serialNo"></param>
        /// <param name="pkgNo"></param>
        void ScanningPkgNoByReview(string caseId, string serialNo, string pkgNo);

        /// <summary>
        /// 理货确认-新
        /// </summary>
        /// <param name="ScanningInfos"></param>
        /// <param name="CaseId"></param>
        /// <param name="OrderId"></param>
        void TallyConfirmNew(List<TallyPackingConfirmDTO> ScanningInfos, string CaseId, string OrderId);
    }
}
