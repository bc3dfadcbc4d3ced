/*
 * Declares the receipt service: searching receipts, detail lines, histories, lots, LPNs and serial
 * details, plus operations such as declining lines, closing them and undoing the close, weighted
 * virtual addition, splitting, completing receiving, suggesting locations and batch field edits.
 * Several members take no arguments or are read-only properties, so they act on state held by the
 * implementation; Init has overloads for a receipt id and for a receipt entity. Detail lines are
 * addressed by a receipt id plus a decimal line id, and batch operations report per-item
 * SyncResult lists.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService.IWCS;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IReceiptService
    {
        /// <summary>
        /// EquipmentType and MercyType are optional and default to null, so callers may omit either
        /// value.
        /// </summary>
        public List<VReceiptListQueryDTO> SearchReceiptAll(SearchParameters seachParameters,string EquipmentType=null,string MercyType=null);
        public List<ReceiptQueryDTO> GetReceipts(List<string> Ids);
        public List<ReceiptDetailQueryDTO> SearchReceiptDetail(SearchParameters seachParameters);
        public List<ReceiptDetailQueryDTO> GetReceiptDetailsByIds(List<String> Ids);

        /// <summary>
        /// 查询入库单明细
        /// </summary>
        List<v_receipt_detail_list> SearchReceiptDetail(SearchParameters seachParameters, string sqlWhere);

        /// <summary>
        /// 查询入库单
        /// </summary>
        List<v_receipt_list> SearchReceipt(SearchParameters seachParameters, string sqlWhere);

        /// <summary>
        /// Takes a raw sqlWhere string alongside the search parameters and returns only receipt
        /// ids.
        /// </summary>
        List<string> SearchReceiptIds(SearchParameters seachParameters, String sqlWhere);
        /// <summary>
        /// These three take a QueryModel rather than SearchParameters, unlike the searches above.
        /// </summary>
        List<string> SearchVReceiptIds(QueryModel search);
        List<string> SearchVReceiptDetailIds(QueryModel search);
        List<VReceiptDetailListQueryDTO> SearchVReceiptDetails(QueryModel search);

        /// <summary>
        /// Takes one receipt id, several decimal line ids and a single SkuProterty string for all
        /// of them.
        /// </summary>
        void updateReceiptDetailSkuProperty(String receiptID, List<decimal> lineIDs, string SkuProterty);

        public List<ReceiptDetailHistoryQueryDTO> GetReceivingByIds(List<String> Ids);
        public List<receipt_detail_udf> GetDetailUdfs(string receiptId);
        public List<ReceiptDetailLotQueryDTO> SearchReceiptDetailLot(SearchParameters seachParameters);
        public List<ReceiptDetailHistoryQueryDTO> SearchReceiptHistory(SearchParameters seachParameters);

        /// <summary>
        /// 收货工作台查询收货单预约明细
        /// </summary>
        List<ReceiptAppointmentDetailQueryDTO> SearchReceiptAppointmentDetail(SearchParameters seachParameters);

        /// <summary>
        /// 获取交易对象列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<ReceiptTradePartnerQueryDto> GetReceiptTradePartnerQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 一键直出
        /// </summary>
        /// <param name="receiptIds">入库单Ids</param>
        List<SyncResult> OneClickShipping(List<string> receiptIds);

        /// <summary>
        /// Targets one detail line by receipt id and decimal line id; options is optional and
        /// defaults to null.
        /// </summary>
        void Decline(string receiptId, decimal lineId, List<ReceiptDetailDeclineDTO> declines, ReceiptDeclineOptions options = null);

        /// <summary>
        /// Line ids arrive packed into one string rather than a list, here and in UndoCloseDetail
        /// and CancelReject.
        /// </summary>
        List<SyncResult> CloseDetail(string receiptid, string lineids);

        List<SyncResult> UndoCloseDetail(string receiptid, string lineids);

        List<VirtualAdditionQueryDTO> GetVirtualAdditionData(string receiptid, string lineid);

        /// <summary>
        /// 加权计算DTO
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="lineid"></param>
        /// <returns></returns>
        ReceiptVirtualAdditionEditDTO VirtualAdditionEditData(string receiptid, string lineid);


        /// <summary>
        /// Takes a ReceiptVirtualAdditionEditDTO, the type VirtualAdditionEditData returns, and
        /// VirtualAdditionQueryDTO rows, the type GetVirtualAdditionData returns, both for one
        /// receipt id and line id.
        /// </summary>
        List<SyncResult> VirtualAdditionConfirm(string receiptid, string lineid, ReceiptVirtualAdditionEditDTO vadto, List<VirtualAdditionQueryDTO> details);

        /// <summary>
        /// 取消过磅
        /// </summary>
        /// <param name="ids">入库单Id</param>
        List<SyncResult> CancelPound(List<string> ids);

        /// <summary>
        /// The two overloads take the receipt either as an id or as a receipt entity.
        /// </summary>
        void Init(string receiptId);

        new void Init(receipt receipt);

        string Split(string receiptId);

        void Close(string receiptId);

        receipt Get(string receiptid);

        receipt_detail_udf GetReceiptDetailUdf(string receiptId, decimal lineId);
        receipt_detail_lot GetReceiptDetailLot(string receiptId, decimal lineId);

        /// <summary>
        /// GetExcessQty and GetMaxReceivedQty take a detail line with a validation_in_rule_detail,
        /// while GetReceiptExcessQty takes a bare quantity with the same rule type.
        /// </summary>
        decimal GetExcessQty(receipt_detail detail, validation_in_rule_detail inRuleDetail);


        decimal GetReceiptExcessQty(decimal qty, validation_in_rule_detail inRuleDetail);

        decimal GetMaxReceivedQty(receipt_detail detail, validation_in_rule_detail inRuleDetail);

        SyncResult SaveReceiptLpn(ReceiptLpnEditDTO dto);

        List<string> SearchReceiptIdsByDetail(SearchParameters searchParameters);

        /// <summary>
        /// isNoTracking is optional and defaults to false.
        /// </summary>
        public List<v_receipt_detail_list> SearchVReceiptDetail(SearchParameters seachParameters, bool isNoTracking = false);
        List<receipt_detail_history> GetHistoriesBySearch(SearchParameters seachParameters);
        SyncResult ReceiptToOtransfer(ReceiptToOtransferDto dataDto);
        List<SyncResult> ModifyReceiptDetailUdf(List<ReceiptDetailUdfQueryDTO> receiptDetailUdfList);
        List<SyncResult> ModifyReceiptUdf(List<ReceiptDetailUdfQueryDTO> receiptDetailUdfList);
        List<SyncResult> BatchMeasureReceiptDetail(List<ReceiptDetailMeasureDTO> receiptDetailMeasureList);

        /// <summary>
        /// 初始化收货预约信息
        /// </summary>
        /// <param name="receiptid"></param>
        /// <returns></returns>
        List<ReceiptAppointmentDetailQueryDTO> GetReceiptAppointmentDatas(string receiptid);

        List<ASNPrintEditDTO> CalculatePrintID(string id, int count);

        /// <summary>
        /// CheckDuplicate and CheckExist take no arguments, so whatever they validate comes from
        /// state the implementation holds.
        /// </summary>
        void CheckDuplicate();

         void CheckExist();
        List<SyncResult> SendMes(List<string> rids);

        /// <summary>
        /// 撤回入库单开票
        /// </summary>
        /// <param name="receiptIds">入库单Ids</param>
        List<SyncResult> RevokerBillingInvoice(List<string> receiptIds);

        /// <summary>
        /// Returns a receipt without taking an id, unlike Get, so it reads from held state.
        /// </summary>
        receipt GetReceiptModel();

        /// <summary>
        /// 更新退货单装载类型
        /// </summary>
        /// <param name="dataList"></param>
        /// <returns></returns>
        List<SyncResult> UpdateReceiptLoadingTypeTag(List<ReceiptToVirtualReturnDTO> dataList);


        /// <summary>
        /// Takes receipt DTOs, a list of field name strings and optional rule detail info that
        /// defaults to null.
        /// </summary>
        void BatchEditReceiptFields(List<ReceiptEditDTO> receiptList, List<string> fieldList, List<BatchEditRuleDetailQueryDTO> fieldInfoList = null);
        List<SyncResult> CancelReject(string Id, string lineIds);

        void UpdateAppointmentDock(string appointmentId, string actualDockId, string actualDockName);

        bool UpdateReceiptUdf9(string value, string receiptId);

        bool UpdateReceiptRemark(string value, string receiptId);

        List<ReceiptSerialDetailQueryDTO> SearchReceiptSerialDetail(SearchParameters seachParameters);
        void UpdateReceiptEdiFlg(List<string> Id);
        /// <summary>
        /// Takes a request and an options object and returns a SuggectLocResponseDTO.
        /// </summary>
        SuggectLocResponseDTO CalcSuggestLocIds(SuggestLocRequestDTO request, SuggestLocOptions options);
        void EmptyLpnReceipt(string skuId, string lpnId, Decimal ExpectedQty, string loc, string ownerId, string extId, UDFSettingDTO DetailUdf);
        string GetReceivingSuggestLOC(string ownerid,string skuid);
        List<v_receipt_detail_history> SearchVReceiptDetailHistory(SearchParameters seachParameters);
        /// <summary>
        /// Takes no arguments and returns nothing, so its effect is on the implementation's own
        /// state.
        /// </summary>
        void DisabledAutoCommit();

        List<ReceiptQueryDTO> GetReceiptQueryDTOList(SearchParameters seachParameters, List<string> skuIds);

        List<object> GetReceivingInfos(string receiptId);

        /// <summary>
        /// Returns a string for the same CompleteReceivingInfo that CompleteReceiving takes;
        /// CompleteReceiving also accepts an optional CompleteInfo that defaults to null.
        /// </summary>
        string CompleteReceivingCheck(CompleteReceivingInfo receivingInfo);

        void CompleteReceiving(CompleteReceivingInfo receivingInfo, CompleteInfo completeInfo = null);

        List<ResponseIsRadicalMaterialDTO> SignReceiptDetailRadicalMaterial(List<ReceiptInfo> Receipts);

        List<receipt_equipment_detail> GetReceiptEquipmentDetails(List<string> receiptIds);

        List<v_receipt_detail_lpn> SearchVReceiptDetailLpn(SearchParameters seachParameters);

        List<VReceiptDetailListQueryDTO> GroupReceiptDetails(List<VReceiptDetailListQueryDTO> vDetails, List<string> groupFields);

        /// <summary>
        /// These properties are read-only, so callers can read the flag, id and detail lines but
        /// cannot assign them through this interface.
        /// </summary>
        bool IsLotRequired { get; }
        void CheckLotAttribute(string receiptId, ReceiptDetailEditDTO detaillotmodel);
        string ReceiptId { get; }
        List<receipt_detail> ReceiptDetailData { get; }
    }
}
