using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Infrastructure;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service.MQEventBusDTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.DALBEDEX;
using SCM.WMS7.DTO.Api.DALBEDEX.Open;
using SCM.WMS7.DTO.CustomsDeclaration.DALBEDEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Monitoring;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.EntityEx.Models;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Logic;
using SCM.WMS7.Service.Services;
using SCM.WMS7.Service.SPCCService;
using System;
using System.Collections.Generic;
using System.Linq.Dynamic.Core;

namespace SCM.WMS7.Service.IService
{
    public interface IYLYNService
    {
#if CANNOT_COMPILE // nobody implements or calls it
        object GetBoxCodeParsing(string Code, string whgid);
#endif
        object GetBoxNoCodeParsing(string Code);
        List<object> GetProductReceipt(SearchParameters queryModel, string whgid, string receiptProductType, string operationdetail = "");
#if CANNOT_COMPILE // nobody implements or calls it
        bool CheckLPNIsEnable(string lpn);
#endif
        bool CheckEditReceiptDetail(string lpn, string receipt);
        ReceiptDetailEditYN CarReceivingByLpn(string lpnId);
        void CheckLpnDetail(string LpnID, string CaseID);
        bool SaveLoc(LocationQueryDTO locationQueryDTO);
        List<inv_loc_middle> GetLocUtilization(string fromWhids, string sqlWhere);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// The work context is passed in by the caller rather than injected, so the hold and
        /// transfer run under whatever context the caller supplies.
        /// </summary>
        bool ExecuteHoldAndTransfer(List<InvQueryDTO> invList, Quantum.Framework.IWmsWorkContext _unity);
#endif
        bool SaveLpnDetail(List<lpn_detail> detailEditDTOs);
#if CANNOT_COMPILE // nobody implements or calls it
        bool AppendReceiptDetail(List<ReceiptDetailEditDTO> Details);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        bool DeleteLpnDetail(List<string> Codes, string receipt);
#endif
        List<lpn_detail> GetLpnDetailByReceiptID(string receipt);
        /// <summary>
        /// lineId is nullable here, unlike most line ids in this interface.
        /// </summary>
        void CarPutawayByLpn(string receiptId, decimal? lineId, string lpnId, string putawayLoc, string lpnlocno);
        List<ReceiptDetailEditYN> GetReceiptDetailByExternalReceiptId2(SearchParameters searchParameters,string skuId);
        void PurchaseOrderReceiving(string skuId, decimal? receivedQty, string receivedLoc, string receiveingRemark, string externalReceiptId2, List<string> receiptIdList, List<decimal> lineIdList);
        List<receipt_detail_lpn> GetReceiptLpnDetailByReceiptID(string LPN);
        object GetReceiptLpnDetailUnReceiving(string LPN);
        /// <summary>
        /// Shares its name with the single-argument GetReceiptDetail, but that one returns
        /// receipt_detail and this one returns object.
        /// </summary>
        object GetReceiptDetail(string LPN, string receiptID);
        ReceiptDetailEditDTO GetEditReceiptDetail(string LPN, string receiptID);
        string ReceivingReceiptLpnDetail(string LPN, decimal? Qty,string RECRIPT_TYPE);
        string GetLocByReceiptIDAndLinds(string receiptID, decimal lineID, bool isGenration = true);
        receipt_detail GetReceiptDetail(string lpnId);
        /// <summary>
        /// A lone string argument always binds to this LPN overload; the receipt overload needs the
        /// decimal line id.
        /// </summary>
        List<putaway_detail> GetputwaydetailByLpn(string lpn);
        List<vinventory> GetinvInfoByLpn(string LPN);
        List<vinventory> GetInvInfoByLoc(string LOC);
#if CANNOT_COMPILE // nobody implements or calls it
        List<vinventory> GetInvInfoByLpnLoc(string LPN,string LOC);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        List<object> GetLpnStatusByLocOrLpn(string LPN, string LOC);
#endif
        List<lot_attribute_code> GetlotCodeByLot(string SKUID);
        List<shipping_order> GetNewShippingOrder(SearchParameters searchParameters);
        object GetShippingOrderStockupQty(string waybillNo, string tnNo,string sord);
#if CANNOT_COMPILE // nobody implements or calls it
        void AllocationByLpn(string Lpn, string wayno,string sord,string trno, decimal Qty);
#endif
        void AllocationByLoc(string loc, string wayno, string sord);
        List<object> GetLpnInvInfo(string Lpn, string wayno,string sord,string trno,vinventory info, string CUSTOMER_ID);
        List<object> GetLocStockupInfo(string Loc,string wayno);
        List<putaway_detail> GetputwaydetailByLpn(string receiptID, decimal lineID);
        List<putaway_detail> GetputwaydetailByreceiptID(string receiptID);
        object QueryPickDetailByWayNo(string WaybillNo, string CutomerID, string Sord);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// productDate is a non-nullable DateTime, so every caller must supply a date.
        /// </summary>
        List<object> ScanLpn(string Lpn, string skuid, DateTime productDate, string lotAttr03, string loc);
#endif
        List<vinventory> GetinvInfoByLpnWithZero(string LPN);
        List<v_shipping_pick_list> GetPickedByLPN(string LPN);
        List<shipping_pick_detail> GetPickedByOrderID(string SHIPPING_ORDER_ID);
#if CANNOT_COMPILE // nobody implements or calls it
        List<vinventory> GetinvInfoByKeyLot(string KeyLot);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        List<v_shipping_pick_list> GetPickedBySkuID(string SkuID);
#endif
        List<Model.Models.location> GetLoction(string Type);
        object QueryReceiptDetailByID(string receipt, decimal lineID);
        bool GeneratePurchaseOrder(string receipt, decimal lineID, decimal qty, string remark, string returnCase);
        object QueryFactoryReturnByLpn(string lpn);
        string InsertFactoryReturn(rework_lot_transfer rework_Lot_Transfer);
        string DeleteFactoryReturnByLPN(string lpn);
        object QueryChangeCasePallet(string keyWord, string whgid);
        List<rework_lot_transfer> QueryReworkLotTransfer(string LPN, int day);
        object QueryReturnReceiptReceving(string Lpn);
        string ReturnReceiptReceving(rework_lot_transfer rework_Lot_Transfer, string receiptID, string loc);
        List<object> GetSkuByWaybillNo(string wayno);
        object GetShipPickDetailByWaybillNoAndSku(string wayno, string skuname);
#if CANNOT_COMPILE // nobody implements or calls it
        string ReSetPickLpn(string shippingOrderId, string wayNo, string skuName, string pickId, string loc, decimal qty, decimal pickedQty, string fromLpn, string toLpn);
#endif
        sku_barcode GetSkuBarCodeBySku(string skuID);
        /// <summary>
        /// 数据看板
        /// </summary>
        /// <param name="whs"></param>
        /// <param name="startdataTime"></param>
        /// <param name="enddataTime"></param>
        /// <param name="pageindex"></param>
        /// <param name="pagesize"></param>
        /// <returns></returns>
        object GetDataView(List<string> whs, string startdataTime, string enddataTime, int pageindex, int pagesize);

        /// <summary>
        /// 货位托盘
        /// </summary>
        /// <param name="whs"></param>
        /// <returns></returns>
        object GetDataLOCLPNView(List<string> whs);
        #region 物料成本
        List<SkuMaterialQueryDTO> GetSkuMaterialList(SearchParameters queryparameters);
        /// <summary>
        /// The Count methods return SearchParameters rather than a number, so any total comes back
        /// inside that object.
        /// </summary>
        SearchParameters GetSkuTransportModeListCount(SearchParameters queryparameters);
#if CANNOT_COMPILE // nobody implements or calls it
        SearchParameters GetSkuMaterialListCount(SearchParameters queryparameters);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        SearchParameters GetSkuMaterialCostListCount(SearchParameters queryparameters);
#endif
        SkuMaterialEditDTO GetSkuMaterialEditDTO(string id);
#if CANNOT_COMPILE // nobody implements or calls it
        string DeleteSkuMaterial(List<String> Ids);
#endif
        /// <summary>
        /// IsActive is passed as a string, not a bool.
        /// </summary>
        string ActiveSkuMaterial(List<String> Ids, string IsActive);
        string SaveSkuMaterial(SkuMaterialEditDTO data);
        List<object> SkuMaterialImport(String paramOperation, List<SkuMaterialImportDto> paramObjs);


        List<SkuMaterialCostQueryDTO> GetSkuMaterialCostList(SearchParameters queryparameters);
        SkuMaterialCostEditDTO GetSkuMaterialCostEditDTO(string id);
#if CANNOT_COMPILE // nobody implements or calls it
        string DeleteSkuMaterialCost(List<String> Ids);
#endif
        string SaveSkuMaterialCost(SkuMaterialCostEditDTO data);
        string SaveSkuMaterialCostCreate(SkuMaterialCostCreateDTO data);
        /// <summary>
        /// costStatus is a string; ConfirmAllSkuMaterialCost below takes neither ids nor a status.
        /// </summary>
        string ConfirmSkuMaterialCost(List<String> Ids,string costStatus);
        string CancleSkuMaterialCost(List<String> Ids);
        string ConfirmAllSkuMaterialCost();


        List<string> GetSYSType();

        List<SkuTransportModeQueryDTO> GetSkuTransportModeList(SearchParameters queryparameters);
        SkuTransportModeEditDTO GetSkuTransportModeEditDTO(string id);
        string DeleteSkuTransportMode(List<String> Ids);
        /// <summary>
        /// IsActive is passed as a string, not a bool, matching ActiveSkuMaterial.
        /// </summary>
        string ActiveSkuTransportMode(List<String> Ids, string IsActive);
        string SaveSkuTransportMode(SkuTransportModeEditDTO data);
        List<object> SkuTransportModeImport(String paramOperation, List<SkuTransportModeImportDto> paramObjs);
        #endregion
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// isPick and isShipping are separate required flags, so either step, both or neither can
        /// be requested in one call.
        /// </summary>
        string ShippingOrderResultReturn(List<AllcationLpn> lpn,string shippingorderid,decimal shippingorderline, bool isPick, bool isShipping);
#endif
        string UpdateOutboundOrder(List<OrderList> orderList);
        string InvHoldOrder(List<ShippingPickDetailQueryDTO> orderList, List<VPalletizedDetailListQueryDTO> receiptIDs,string opration);
#if CANNOT_COMPILE // nobody implements or calls it
        void SaveReceiptDetail(string type, List<object> objs);
#endif
        object GetDirectShippingOrder(SearchParameters queryparameters);
        List<DirectShippingOrderDetail> GetDirectShippingOrderDetail(SearchParameters queryparameters);
        void UpdateMonthPlatform(string waybillNo, string customerId, string monthPlatform);
        object GetPickQtyAndPlatform(string waybillNo, string customerId);
#if CANNOT_COMPILE // nobody implements or calls it
        object PickByLpn(string waybillNo, string customerId, string lpnId);
#endif
        void QualityHold();
        void AutoHoldByQuality();
        void GenFirstCountDetail2(string type,InvCountEditDTO invCountEditDTO);
        void BackInvCountConfirm(string InvCountId, List<decimal> LineIDs, string Reson);
        bool CheckInvCountIsAllSubmit(string id);
        void UpdateInvCountSubmitFlag(string id, bool IsComplate, List<decimal> LineIDs);
        void SetUserInvCountDetail(string InvCountId, List<decimal> LineIDs);
        object GetLocCloumnNoByLoc(string Code);
        /// <summary>
        /// 保存初盘明细
        /// </summary>
        /// <param name="INVCOUNT_ID"></param>
        /// <param name="detailDTOs"></param>
        void AddInvCountDetailFST(string INVCOUNT_ID, List<SaveInvCountDetailEditDTO> detailDTOs);
        /// <summary>
        /// 获取库存详情 带客户信息
        /// </summary>
        /// <param name="invs"></param>
        /// <returns></returns>
        List<object> GetInvQueryList(List<Model.Models.vinventory> invs);
        object GetReceiptGroupInfoByReceiptID(string receiptID);
        object GetPalletizedDetailGroupInfoByReceiptID(string receiptID);
        /// <summary>
        /// 判断lpn箱码是否存在
        /// </summary>
        /// <param name="receiptdetailLpnEditDTO"></param>
        /// <returns></returns>
        bool ChekcReceiptDetailLpnByLpnIsExist(ReceiptDetailLpnEditDTO receiptdetailLpnEditDTO);
#if CANNOT_COMPILE // nobody implements or calls it
        void UpdateReceiptDetailLpn(ReceiptDetailLpnEditDTO receiptdetailLpnEditDTO);
#endif
        lpn GetLpnInfoByID(string lpn);


        void UpdateLpn(String lpnId, String udf1);
        object GetSkuStockUpDetailByWayBillNo(string waybillNo, string tnNo,string CUSTOMER_ID);
        object GetStockUpDetailBySku(string waybillNo, string TrailerNumber, string CustomerrID,string SkuID);

#if CANNOT_COMPILE // nobody implements or calls it
        bool CheckLocInvIsWholePick(string waybillNo, string TrailerNumber, string CustomerrID, string Sku, string Loc);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 托收 根据容器码
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="receiptIds"></param>
        List<SyncResult> BatchPalletizedReceivingByLpn(String lpnId, List<String> receiptIds,string loc);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        List<SyncResult> CancleReceivingByLpn(string lpnId, List<string> receiptIds);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Takes the same lpnId and receiptIds pair as the palletized receiving and putaway calls.
        /// </summary>
        string GetSuggestLoc(string lpnId,List<string> receiptIds);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        List<SyncResult> PalletizedPutawayByLpn(string lpnId, List<string> receiptIds, string loc);
#endif

        /// <summary>
        /// productDate is required here, while lpn is optional and defaults to null.
        /// </summary>
        void RecevingBySku(string receiptID, string skuID, decimal receivedQty, DateTime productDate, string loc, string lpn = null);

#if CANNOT_COMPILE // nobody implements or calls it
        void UnHoldProductInvtransfer(string lots);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        void WavePick(string waveId, string skuId, string loc, decimal pickQty, List<String> pickIds, string toLpnId);
#endif

        /// <summary>
        /// IsAutoAuditCredence defaults to false, so callers must pass true explicitly to get that
        /// behaviour.
        /// </summary>
        string SaveBillingPayable(BillingCharge billCharge, string paymentid, bool IsAutoAuditCredence = false);

        /// <summary>
        /// 创建京东一次针对象大仙物流订单面单号
        /// </summary>
        /// <param name="shippingOrderId">出货单号</param>
        /// <returns></returns>
        string ProcessOrderMELRARIOWaybillNo(string shippingOrderId);

        /// <summary>
        /// Returns a typed CarrierInterfaceResponse, whereas ProcessOrderMELRARIOWaybillNo returns
        /// only a string.
        /// </summary>
        CarrierInterfaceResponse GetWayBill(ThreeCarrierInterfaceDTO threeCarrierInterfaceDTO);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 托盘备货
        /// </summary>
        /// <param name="waveID">波次ID</param>
        /// <param name="Loc">库位</param>
        /// <param name="Lpn">容器码</param>
        /// <param name="pickQty">拣货数量</param>
        /// <returns></returns>
        string WaveStockupPickByLpn(string waveID, string Loc, string Lpn, decimal pickQty);
#endif

        /// <summary>
        /// 同步动碰规则动碰信息
        /// </summary>
        /// <param name="dmRuleEditList">动碰规则修改数据</param>
        void SyncDmRule(List<TTDalbedexDmRuleEditDTO> dmRuleEditList);

        /// <summary>
        /// 根据波次ID计算动碰数量
        /// </summary>
        /// <param name="waveId">波次ID</param>
        /// <returns></returns>
        List<object> CalcDmQtyByWaveId(string waveId);
    }
}
