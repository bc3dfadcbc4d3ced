using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Stateful receipt contract. ReceiptId and ReceiptDetailData reflect whichever receipt the
    /// last Init loaded, so members without a receipt argument depend on calling Init first.
    /// </summary>
    public interface IReceiptService
    {
        #region 属性声明

        /// <summary>
        /// 入库.订单id
        /// </summary>
        string ReceiptId { get; }

        /// <summary>
        /// 入库单明细
        /// </summary>
        List<receipt_detail> ReceiptDetailData { get; }

        #endregion

        #region 数据查询
        /// <summary>
        /// 查询入库订单列表
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <param name="EquipmentType">设备:E:常规</param>
        /// <param name="MercyType">预排类型:N 常规 Y 预排</param>
        /// <returns>入库订单视图</returns>
        List<VReceiptListQueryDTO> SearchReceiptAll(SearchParameters seachParameters,
            string EquipmentType = null, string MercyType = null);

        /// <summary>
        /// 根据单号获取入库信息
        /// </summary>
        /// <param name="Ids">单号列表</param>
        /// <returns>入库查询实体列表</returns>
        List<ReceiptQueryDTO> GetReceipts(List<string> Ids);

        /// <summary>
        /// 按照条件查询入库订单
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns>入库订单详情列表</returns>
        List<ReceiptDetailQueryDTO> SearchReceiptDetail(SearchParameters seachParameters);

        /// <summary>
        /// 根据detailIds查询入库详情
        /// </summary>
        /// <param name="Ids">单号列表</param>
        /// <returns>入库查询实体列表</returns>
        List<ReceiptDetailQueryDTO> GetReceiptDetailsByIds(List<string> Ids);

        /// <summary>
        /// 按照条件查询入库详情视图
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <param name="sqlWhere"></param>
        /// <returns></returns>
        List<v_receipt_detail_list> SearchReceiptDetail(SearchParameters seachParameters, string sqlWhere);

        /// <summary>
        /// Receipt header view search. sqlWhere is added on top of seachParameters.
        /// </summary>
        List<v_receipt_list> SearchReceipt(SearchParameters seachParameters, string sqlWhere);

        /// <summary>
        /// 入库单视图-按照条件查询入库订单id列表
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns>入库订单id列表</returns>
        List<string> SearchReceiptIds(SearchParameters seachParameters, string sqlWhere);

        /// <summary>
        /// 查询入库单Ids
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<string> SearchVReceiptIds(QueryModel search);

        /// <summary>
        /// 查询入库明细Ids
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<string> SearchVReceiptDetailIds(QueryModel search);

        /// <summary>
        /// 查询入库明细
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<VReceiptDetailListQueryDTO> SearchVReceiptDetails(QueryModel search);

        /// <summary>
        /// 更新入库明细的物品性质
        /// </summary>
        /// <param name="receiptID"></param>
        /// <param name="lineIDs"></param>
        /// <param name="SkuProterty"></param>
        void updateReceiptDetailSkuProperty(string receiptID, List<decimal> lineIDs, string SkuProterty);

        /// <summary>
        /// 获取入库接收单的信息
        /// </summary>
        /// <param name="Ids">id集合</param>
        /// <returns></returns>
        List<ReceiptDetailHistoryQueryDTO> GetReceivingByIds(List<string> Ids);

        /// <summary>
        /// 查询入库明细自定义信息
        /// </summary>
        /// <param name="receiptId">入库信息</param>
        /// <returns></returns>
        List<receipt_detail_udf> GetDetailUdfs(string receiptId);

        /// <summary>
        /// 按照条件查询入库详情
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns>入库详情列表</returns>
        List<ReceiptDetailLotQueryDTO> SearchReceiptDetailLot(SearchParameters seachParameters);

        /// <summary>
        /// 按照条件查询入库登记历史
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns>入库登记历史列表</returns>
        List<ReceiptDetailHistoryQueryDTO> SearchReceiptHistory(SearchParameters seachParameters);

        /// <summary>
        /// 按照条件查询入库订单预约信息
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns>入库订单预约列表</returns>
        List<ReceiptAppointmentDetailQueryDTO> SearchReceiptAppointmentDetail(SearchParameters seachParameters);

        /// <summary>
        /// 获取采购单价
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns>入库合作伙伴实体列表</returns>
        List<ReceiptTradePartnerQueryDto> GetReceiptTradePartnerQueryByParam(SearchParameters seachParameters);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 订单一键发运-(同时执行拒收出库、收货上架、出库发运、应收生成、入库出库关单)
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <returns></returns>
        List<SyncResult> OneClickShipping(List<string> receiptIds);
#endif

        #endregion

        #region 明细

        /// <summary>
        /// 增加拒收明细
        /// </summary>
        /// <param name="receiptId">入库单号</param>
        /// <param name="lineId">入库lineid</param>
        /// <param name="declines">拆分的拒收信息</param>
        /// <param name="options">拆分的拒收信息</param>
        /// <returns>执行结果消息内容</returns>
        void Decline(string receiptId, decimal lineId, List<ReceiptDetailDeclineDTO> declines, ReceiptDeclineOptions options = null);

        /// <summary>
        /// 关闭入库单明细
        /// </summary>
        /// <param name="receiptid">入库单号</param>
        /// <param name="lineids">lineids用","分割开</param>
        /// <returns></returns>
        List<SyncResult> CloseDetail(string receiptid, string lineids);

        /// <summary>
        /// 撤销单明细
        /// </summary>
        /// <param name="receiptid">入库单号</param>
        /// <param name="lineids">lineids用","分割开</param>
        /// <returns></returns>
        List<SyncResult> UndoCloseDetail(string receiptid, string lineids);

        /// <summary>
        /// 获取入库单的虚加单数据
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="lineid"></param>
        /// <returns></returns>
        List<VirtualAdditionQueryDTO> GetVirtualAdditionData(string receiptid, string lineid);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 编辑虚加单
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="lineid"></param>
        /// <returns></returns>
        ReceiptVirtualAdditionEditDTO VirtualAdditionEditData(string receiptid, string lineid);
#endif

        /// <summary>
        /// 虚加单确认
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="lineid"></param>
        /// <param name="vadto"></param>
        /// <param name="details"></param>
        /// <returns></returns>
        List<SyncResult> VirtualAdditionConfirm(string receiptid, string lineid, ReceiptVirtualAdditionEditDTO vadto, List<VirtualAdditionQueryDTO> details);

        /// <summary>
        /// 取消理货
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> CancelPound(List<string> ids);


        #endregion

        #region 单头

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="receiptId"></param>
        void Init(string receiptId);

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="receipt"></param>
        void Init(receipt receipt);

        /// <summary>
        /// 拆单
        /// 1. 计算拆单信息(剩余收货数(ExpectedCountOver),就有收货数(QtyScaned))，得到新的预计到货数
        /// 2. 初始化待拆单(创建日期(CreateDT), 预计到货数(ExpectedCountOver))
        /// 3. 确认拆单, 更新未关闭(未完成,状态<99)的明细预计到货数
        /// 4. 拆分内容(订单主表)是否要做合并操作
        /// </summary>
        /// <param name="receiptId">入库单编号</param>
        /// <returns>执行结果消息内容</returns>
        string Split(string receiptId);

        /// <summary>
        /// 强制关闭入库单
        /// </summary>
        /// <param name="receiptId">入库单编码</param>
        void Close(string receiptId);

        /// <summary>
        /// 获取入库订单主表数据
        /// </summary>
        /// <param name="receiptid">入库编码</param>
        /// <returns></returns>
        receipt Get(string receiptid);

        #endregion

        #region 强验导入

        /// <summary>
        /// 获取入库订单明细自定义字段表数据
        /// </summary>
        /// <param name="receiptId">入库编码</param>
        /// <param name="lineId">入库明细编码</param>
        /// <returns></returns>
        receipt_detail_udf GetReceiptDetailUdf(string receiptId, decimal lineId);

        /// <summary>
        /// 获取入库订单明细批次属性表数据
        /// </summary>
        /// <param name="receiptId">入库编码</param>
        /// <param name="lineId">入库明细编码</param>
        /// <returns></returns>
        receipt_detail_lot GetReceiptDetailLot(string receiptId, decimal lineId);

        /// <summary>
        /// 获取允许超收明细数量
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="inRuleDetail"></param>
        /// <returns></returns>
        decimal GetExcessQty(receipt_detail detail, validation_in_rule_detail inRuleDetail);

        /// <summary>
        /// 获取允许超收单头数量
        /// </summary>
        /// <param name="qty"></param>
        /// <param name="inRuleDetail"></param>
        /// <returns></returns>
        decimal GetReceiptExcessQty(decimal qty, validation_in_rule_detail inRuleDetail);

        /// <summary>
        /// 计算明细最大收货数量
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="inRuleDetail"></param>
        /// <returns></returns>
        decimal GetMaxReceivedQty(receipt_detail detail, validation_in_rule_detail inRuleDetail);

        /// <summary>
        /// 创建托盘
        /// </summary>
        /// <param name="dto">收货托盘新建Model</param>
        /// <returns></returns>
        SyncResult SaveReceiptLpn(ReceiptLpnEditDTO dto);

        #endregion

        #region 入库明细视图

        /// <summary>
        /// 生成出库单-按照条件查询入库单号列表
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <returns>入库单号列表</returns>
        List<string> SearchReceiptIdsByDetail(SearchParameters searchParameters);

        /// <summary>
        /// 入库明细视图，添加了入库明细状态的打印状态label和状态label
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <param name="isNoTracking"></param>
        /// <returns></returns>
        List<v_receipt_detail_list> SearchVReceiptDetail(SearchParameters seachParameters, bool isNoTracking = false);

        /// <summary>
        /// 按照条件查询入库登记历史
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns>入库登记历史列表</returns>
        List<receipt_detail_history> GetHistoriesBySearch(SearchParameters seachParameters);

        #endregion

        #region 签批

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 快速签批
        /// </summary>
        /// <param name="dataDto">签批入参Model</param>
        /// <returns></returns>
        SyncResult ReceiptToOtransfer(ReceiptToOtransferDto dataDto);
#endif

        #endregion 签批

        #region 修改自定义字段

        /// <summary>
        /// 入库单明细修改自定义字段
        /// </summary>
        /// <param name="receiptDetailUdfList"></param>
        /// <returns></returns>
        List<SyncResult> ModifyReceiptDetailUdf(List<ReceiptDetailUdfQueryDTO> receiptDetailUdfList);

        /// <summary>
        /// 入库单修改自定义字段
        /// </summary>
        /// <param name="receiptDetailUdfList"></param>
        /// <returns></returns>
        List<SyncResult> ModifyReceiptUdf(List<ReceiptDetailUdfQueryDTO> receiptDetailUdfList);

        #endregion 修改自定义字段

        #region 批量编辑长宽高

        /// <summary>
        /// 批量编辑长宽高
        /// </summary>
        /// <param name="receiptDetailMeasureList"></param>
        /// <returns></returns>
        List<SyncResult> BatchMeasureReceiptDetail(List<ReceiptDetailMeasureDTO> receiptDetailMeasureList);

        #endregion 批量编辑长宽高

        #region 入库预约信息

        /// <summary>
        /// 查询入库预约信息
        /// </summary>
        /// <param name="receiptid">入库单Id</param>
        /// <returns>入库预约信息列表</returns>
        List<ReceiptAppointmentDetailQueryDTO> GetReceiptAppointmentDatas(string receiptid);

        #endregion

        /// <summary>
        /// 配置计算生成的入库明细
        /// </summary>
        /// <param name="id"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        List<ASNPrintEditDTO> CalculatePrintID(string id, int count);

        /// <summary>
        /// 检查入库单是否存在
        /// </summary>
        void CheckDuplicate();

        /// <summary>
        /// 检查入库单是否存在
        /// </summary>
        void CheckExist();

        /// <summary>
        /// Mes对接
        /// </summary>
        /// <param name="rids">入库Id列表</param>
        /// <returns></returns>
        List<SyncResult> SendMes(List<string> rids);

        /// <summary>
        /// Revokes billing invoices for the listed receipts and returns one result per receipt.
        /// </summary>
        List<SyncResult> RevokerBillingInvoice(List<string> receiptIds);

        /// <summary>
        /// 根据入库单创建这个入库单的model
        /// 数据来源
        /// 1.this.Get(receiptId)
        /// 2.this.UpdateAppointmentDock
        /// 3.this.UpdateReceiptEdiFlg
        /// </summary>
        /// <returns></returns>
        receipt GetReceiptModel();

        /// <summary>
        /// Updates the loading type tag per entry and reports each outcome separately.
        /// </summary>
        List<SyncResult> UpdateReceiptLoadingTypeTag(List<ReceiptToVirtualReturnDTO> dataList);

        /// <summary>
        /// Only the fields named in fieldList are edited. fieldInfoList is optional and defaults to
        /// null.
        /// </summary>
        void BatchEditReceiptFields(List<ReceiptEditDTO> receiptList, List<string> fieldList, List<BatchEditRuleDetailQueryDTO> fieldInfoList = null);

        /// <summary>
        /// lineIds is a single string, following the comma-separated form used by CloseDetail and
        /// UndoCloseDetail.
        /// </summary>
        List<SyncResult> CancelReject(string Id, string lineIds);

        /// <summary>
        /// 更新入库单码头预约信息
        /// 对应数据表 receipt_dock_appointment 
        /// </summary>
        /// <param name="appointmentId"></param>
        /// <param name="actualDockId"></param>
        /// <param name="actualDockName"></param>
        void UpdateAppointmentDock(string appointmentId, string actualDockId, string actualDockName);

        /// <summary>
        /// Returns a flag instead of throwing for the single udf9 update.
        /// </summary>
        bool UpdateReceiptUdf9(string value, string receiptId);

        /// <summary>
        /// Same single-field update pattern as UpdateReceiptUdf9, for the remark field.
        /// </summary>
        bool UpdateReceiptRemark(string value, string receiptId);

        /// <summary>
        /// 查询入库序列号
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<ReceiptSerialDetailQueryDTO> SearchReceiptSerialDetail(SearchParameters seachParameters);

        /// <summary>
        /// 更新易通关电子数据是否可推送状态
        /// </summary>
        /// <param name="Id">入库单Id列表</param>
        void UpdateReceiptEdiFlg(List<string> Id);

        /// <summary>
        /// 计算目标库位调度
        /// </summary>
        SuggectLocResponseDTO CalcSuggestLocIds(SuggestLocRequestDTO request, SuggestLocOptions options);

        /// <summary>
        /// 无托生成入库单
        /// (待上架商品下托 - 入库发生器使用)
        /// </summary>
        void EmptyLpnReceipt(string skuId, string lpnId, decimal ExpectedQty, string loc, string ownerId, string extId, UDFSettingDTO DetailUdf);

        /// <summary>
        /// 获取商品的收货暂存区
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="skuid"></param>
        /// <returns></returns>
        string GetReceivingSuggestLOC(string ownerid, string skuid);

        /// <summary>
        /// Search over the receipt detail history view.
        /// </summary>
        List<v_receipt_detail_history> SearchVReceiptDetailHistory(SearchParameters seachParameters);

        /// <summary>
        /// 关闭当前上下文的自动提交(Commit)
        /// </summary>
        void DisabledAutoCommit();

        /// <summary>
        /// The results are limited by both the search parameters and the given SKU ids.
        /// </summary>
        List<ReceiptQueryDTO> GetReceiptQueryDTOList(SearchParameters seachParameters, List<string> skuIds);

        /// <summary>
        /// 获得收货信息
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        List<object> GetReceivingInfos(string receiptId);

        /// <summary>
        /// 完成收货检查
        /// </summary>
        /// <param name="receivingInfo"></param>
        /// <returns></returns>
        string CompleteReceivingCheck(CompleteReceivingInfo receivingInfo);

        /// <summary>
        /// 完成收货
        /// </summary>
        /// <param name="receivingInfo"></param>
        /// <param name="completeInfo"></param>
        void CompleteReceiving(CompleteReceivingInfo receivingInfo, CompleteInfo completeInfo = null);

        /// <summary>
        /// 入库单明细签收危化品
        /// </summary>
        /// <param name="Receipts"></param>
        /// <returns></returns>
        List<ResponseIsRadicalMaterialDTO> SignReceiptDetailRadicalMaterial(List<ReceiptInfo> Receipts);

        /// <summary>
        /// 获取装备
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <returns></returns>
        List<receipt_equipment_detail> GetReceiptEquipmentDetails(List<string> receiptIds);

        /// <summary>
        /// 获取入库明细支持查询
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<v_receipt_detail_lpn> SearchVReceiptDetailLpn(SearchParameters seachParameters);

        /// <summary>
        /// 入库查询条件增加分组字段，明细应用增加排序字段功能
        /// </summary>
        List<VReceiptDetailListQueryDTO> GroupReceiptDetails(List<VReceiptDetailListQueryDTO> vDetails, List<string> groupFields);

        /// <summary>
        /// 是否批次必保
        /// </summary>
        bool IsLotRequired { get; }

        /// <summary>
        /// cms跨境上传模板进入该方法调用对批次必录检查
        /// </summary>
        void CheckLotAttribute(string receiptId, ReceiptDetailEditDTO detaillotmodel);
    }
}
