using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.DALBEDEX;
using SCM.WMS7.DTO.CustomsDeclaration.DALBEDEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IYLYNService
    {
        #region 热度板相关
#if CANNOT_COMPILE // nobody implements or calls it
        object GetBoxCodeParsing(string Code, string whgid);
#endif
        object GetBoxNoCodeParsing(string Code);
        #endregion

        #region 收货
        List<object> GetProductReceipt(SearchParameters queryModel, string whgid, string receiptProductType, string operationdetail = "");

#if CANNOT_COMPILE // nobody implements or calls it
        bool CheckLPNIsEnable(string lpn);
#endif

        // 收货明细编辑验证
        bool CheckEditReceiptDetail(string lpn, string receipt);

        /// <summary>
        /// Builds a receiving edit model from an LPN id alone.
        /// </summary>
        ReceiptDetailEditYN CarReceivingByLpn(string lpnId);

        void CheckLpnDetail(string LpnID,string CaseID);

        bool SaveLoc(LocationQueryDTO locationQueryDTO);


        List<inv_loc_middle> GetLocUtilization(string fromWhids, string sqlWhere);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Takes the work context as a parameter instead of resolving it, so the caller decides
        /// which context the hold and transfer run under.
        /// </summary>
        bool ExecuteHoldAndTransfer(List<InvQueryDTO> invList, Quantum.Framework.IWmsWorkContext _unity);
#endif

        bool SaveLpnDetail(List<lpn_detail> detailEditDTOs);
        #endregion

#if CANNOT_COMPILE // nobody implements or calls it
        bool AppendReceiptDetail(List<DTO.Edit.ReceiptDetailEditDTO> Details);
#endif


        #region 收货
#if CANNOT_COMPILE // nobody implements or calls it
        bool DeleteLpnDetail(List<string> Codes, string receipt);
#endif
        List<lpn_detail> GetLpnDetailByReceiptID(string receipt);
        /// <summary>
        /// lineId is nullable, so the LPN alone can drive the putaway.
        /// </summary>
        void CarPutawayByLpn(string receiptId, decimal? lineId, string lpnId, string putawayLoc, string lpnlocno);
        /// <summary>
        /// receiptIdList and lineIdList are parallel lists and must have the same length and order.
        /// </summary>
        void PurchaseOrderReceiving(string skuId, decimal? receivedQty, string receivedLoc, string receiveingRemark, string externalReceiptId2, List<string> receiptIdList, List<decimal> lineIdList);
        List<receipt_detail_lpn> GetReceiptLpnDetailByReceiptID(string LPN);
        object GetReceiptLpnDetailUnReceiving(string LPN);
        object GetReceiptDetail(string LPN, string receiptID);
        List<ReceiptDetailEditYN> GetReceiptDetailByExternalReceiptId2(SearchParameters searchParameters, string skuId);
        SCM.WMS7.DTO.Edit.ReceiptDetailEditDTO GetEditReceiptDetail(string LPN, string receiptID);
        string ReceivingReceiptLpnDetail(string LPN, decimal? Qty, string RECRIPT_TYPE);
        /// <summary>
        /// isGenration defaults to true. Pass false to look up a location without creating one.
        /// </summary>
        string GetLocByReceiptIDAndLinds(string receiptID, decimal lineID, bool isGenration = true);
        /// <summary>
        /// Overload with one string argument, so it is keyed by LPN id, unlike the two-argument
        /// GetReceiptDetail.
        /// </summary>
        receipt_detail GetReceiptDetail(string lpnId);
        List<putaway_detail> GetputwaydetailByLpn(string lpn);
        /// <summary>
        /// Overload that finds putaway lines by receipt and line instead of by LPN.
        /// </summary>
        List<putaway_detail> GetputwaydetailByLpn(string receiptID, decimal lineID);
        List<putaway_detail> GetputwaydetailByreceiptID(string receiptID);
        #endregion







        #region 动态数据

        List<vinventory> GetinvInfoByLpn(string LPN);
        List<vinventory> GetInvInfoByLoc(string LOC);
#if CANNOT_COMPILE // nobody implements or calls it
        List<vinventory> GetInvInfoByLpnLoc(string LPN, string LOC);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        List<object> GetLpnStatusByLocOrLpn(string LPN, string LOC);
#endif
        List<lot_attribute_code> GetlotCodeByLot(string SKUID);

        #endregion


        #region 打托箱

        object QueryPickDetailByWayNo(string WaybillNo, string CutomerID, string Sord);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// productDate is not nullable, so every scan must supply a date.
        /// </summary>
        List<object> ScanLpn(string Lpn, string skuid, DateTime productDate, string lotAttr03, string loc);
#endif

        /// <summary>
        /// Unlike GetinvInfoByLpn, this variant also covers inventory rows with zero quantity.
        /// </summary>
        List<vinventory> GetinvInfoByLpnWithZero(string LPN);
        #endregion

        #region 出库订单
        List<shipping_order> GetNewShippingOrder(SearchParameters searchParameters);
        object GetShippingOrderStockupQty(string waybillNo, string tnNo, string sord);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Allocates a fixed Qty from one LPN against the waybill, sord and trno combination.
        /// </summary>
        void AllocationByLpn(string Lpn, string wayno, string sord, string trno, decimal Qty);
#endif
        void AllocationByLoc(string loc, string wayno, string sord);
        List<object> GetLpnInvInfo(string Lpn, string wayno, string sord, string trno, vinventory info, string CUSTOMER_ID);
        List<object> GetLocStockupInfo(string Loc, string wayno);


        #endregion



        #region 拣货界面
        List<v_shipping_pick_list> GetPickedByLPN(string LPN);
        List<shipping_pick_detail> GetPickedByOrderID(string SHIPPING_ORDER_ID);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 通过Lotconfig04，05关键
        /// </summary>
        /// <param name="KeyLot"></param>
        List<vinventory> GetinvInfoByKeyLot(string KeyLot);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        List<v_shipping_pick_list> GetPickedBySkuID(string SkuID);
#endif
        List<location> GetLoction(string Type);

        #endregion

        #region 良品逆向

        object QueryReceiptDetailByID(string receipt, decimal lineID);
        //良品退货生成采购订单
        bool GeneratePurchaseOrder(string receipt, decimal lineID, decimal qty, string remark, string returnCase);
        object QueryFactoryReturnByLpn(string lpn);
        string InsertFactoryReturn(rework_lot_transfer rework_Lot_Transfer);
        string DeleteFactoryReturnByLPN(string lpn);

        object QueryChangeCasePallet(string keyWord, string whgid);
        /// <summary>
        /// day limits the lookup window by day count for the given LPN.
        /// </summary>
        List<rework_lot_transfer> QueryReworkLotTransfer(string LPN, int day);

        #endregion

        #region 退货登记
        object QueryReturnReceiptReceving(string Lpn);

        string ReturnReceiptReceving(rework_lot_transfer rework_Lot_Transfer, string receiptID, string loc);
        #endregion


        #region pick界面操作

        List<object> GetSkuByWaybillNo(string wayno);
        object GetShipPickDetailByWaybillNoAndSku(string wayno, string skuname);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// qty and pickedQty are passed separately so the pick can be moved from fromLpn to toLpn
        /// with its picked amount.
        /// </summary>
        string ReSetPickLpn(string shippingOrderId, string wayNo, string skuName, string pickId, string loc, decimal qty, decimal pickedQty, string fromLpn, string toLpn);
#endif

        #endregion

        #region 条码查询
        //sku条码
        sku_barcode GetSkuBarCodeBySku(string skuID);
        #endregion


        #region 数据看板
        object GetDataView(List<string> whs, string startdataTime, string enddataTime, int pageindex, int pagesize);
        object GetDataLOCLPNView(List<string> whs);
        #endregion

        #region 物料消耗对照表

        /// <summary>
        /// 物料消耗对照表列表
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        List<DTO.Query.SkuMaterialQueryDTO> GetSkuMaterialList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryparameters);

        /// <summary>
        /// 多式联运对照表总数
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        SearchParameters GetSkuTransportModeListCount(SearchParameters queryparameters);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 物料消耗对照表总数
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        SearchParameters GetSkuMaterialListCount(SearchParameters queryparameters);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Count for the material cost list, returned on the SearchParameters like the other count
        /// methods.
        /// </summary>
        SearchParameters GetSkuMaterialCostListCount(SearchParameters queryparameters);
#endif

        /// <summary>
        /// 获取编辑对象
        /// </summary>
        /// <param name="id">物料编码</param>
        /// <returns></returns>
        DTO.Edit.SkuMaterialEditDTO GetSkuMaterialEditDTO(string id);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="Ids"></param>
        /// <returns></returns>
        string DeleteSkuMaterial(List<string> Ids);
#endif

        /// <summary>
        /// 激活
        /// </summary>
        /// <param name="Ids"></param>
        /// <param name="IsActive"></param>
        /// <returns></returns>
        string ActiveSkuMaterial(List<string> Ids, string IsActive);

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        string SaveSkuMaterial(DTO.Edit.SkuMaterialEditDTO data);

        /// <summary>
        /// 导入
        /// </summary>
        /// <param name="paramOperation"></param>
        /// <param name="paramObjs"></param>
        /// <returns></returns>
        List<object> SkuMaterialImport(string paramOperation, List<DTO.Query.SkuMaterialImportDto> paramObjs);
        #endregion

        #region 物料成本

        /// <summary>
        /// 消耗费用统计单列表
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        List<DTO.Query.SkuMaterialCostQueryDTO> GetSkuMaterialCostList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryparameters);

        /// <summary>
        /// 获取编辑对象
        /// </summary>
        /// <param name="id">物料编码</param>
        /// <returns></returns>
        DTO.Edit.SkuMaterialCostEditDTO GetSkuMaterialCostEditDTO(string id);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="Ids"></param>
        /// <returns></returns>
        string DeleteSkuMaterialCost(List<string> Ids);
#endif

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        string SaveSkuMaterialCost(DTO.Edit.SkuMaterialCostEditDTO data);

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        string SaveSkuMaterialCostCreate(DTO.Edit.SkuMaterialCostCreateDTO data);

        /// <summary>
        /// 确认费用
        /// </summary>
        /// <param name="Ids"></param>
        /// <param name="costStatus">结算状态，默认10，新建；确认20，已结算</param>
        /// <returns></returns>
        string ConfirmSkuMaterialCost(List<string> Ids,string costStatus);

        /// <summary>
        /// 取消费用
        /// </summary>
        /// <param name="Ids"></param>
        /// <returns></returns>
        string CancleSkuMaterialCost(List<string> Ids);

        /// <summary>
        /// 一键结算
        /// </summary>
        /// <returns></returns>
        string ConfirmAllSkuMaterialCost();

        /// <summary>
        /// 获取物料类型
        /// </summary>
        /// <returns></returns>
        List<string> GetSYSType();
        #endregion

        #region 多式联运对照表

        /// <summary>
        /// 多式联运对照表列表
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        List<DTO.Query.SkuTransportModeQueryDTO> GetSkuTransportModeList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryparameters);

        /// <summary>
        /// 获取编辑对象
        /// </summary>
        /// <param name="id">物料组合编码</param>
        /// <returns></returns>
        DTO.Edit.SkuTransportModeEditDTO GetSkuTransportModeEditDTO(string id);

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="Ids"></param>
        /// <returns></returns>
        string DeleteSkuTransportMode(List<string> Ids);

        /// <summary>
        /// 激活
        /// </summary>
        /// <param name="Ids"></param>
        /// <param name="IsActive"></param>
        /// <returns></returns>
        string ActiveSkuTransportMode(List<string> Ids, string IsActive);

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        string SaveSkuTransportMode(DTO.Edit.SkuTransportModeEditDTO data);

        /// <summary>
        /// 导入
        /// </summary>
        /// <param name="paramOperation"></param>
        /// <param name="paramObjs"></param>
        /// <returns></returns>
        List<object> SkuTransportModeImport(string paramOperation, List<DTO.Query.SkuTransportModeImportDto> paramObjs);
        #endregion

        #region 出库订单

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// isPick and isShipping choose which stages of the result are reported back for the order
        /// line.
        /// </summary>
        string ShippingOrderResultReturn(List<AllcationLpn> lpn, string shippingorderid, decimal shippingorderline, bool isPick, bool isShipping);
#endif

        #endregion

        #region 顺丰

        /// <summary>
        /// 更新订单信息
        /// </summary>
        /// <param name="orderList"></param>
        /// <returns></returns>
        string UpdateOutboundOrder(List<OrderList> orderList);

        #endregion
        #region Hold & 解Hold
        /// <summary>
        /// opration decides whether the listed picks and receipts are held or released.
        /// </summary>
        string InvHoldOrder(List<DTO.Query.ShippingPickDetailQueryDTO> orderList, List<DTO.Query.VPalletizedDetailListQueryDTO> receiptIDs, string opration);
        #endregion

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// type decides how the untyped objs are read when saving.
        /// </summary>
        void SaveReceiptDetail(string type, List<object> objs);
#endif
        #region 跨境直邮

        /// <summary>
        /// 待交接订单列表
        /// </summary>
        /// <returns></returns>
        object GetDirectShippingOrder(SearchParameters queryparameters);

        /// <summary>
        /// 明细订单列表
        /// </summary>
        /// <returns></returns>
        List<DirectShippingOrderDetail> GetDirectShippingOrderDetail(SearchParameters queryparameters);
        #endregion

        #region 集运单匹配跨月订单
        /// <summary>
        /// 更新跨月平台
        /// </summary>
        /// <param name="waybillNo"></param>
        /// <param name="customerId"></param>
        /// <param name="monthPlatform"></param>
        void UpdateMonthPlatform(string waybillNo, string customerId, string monthPlatform);

        /// <summary>
        /// 获取待匹配的订单列表以及最大可拣货数
        /// </summary>
        /// <returns></returns>
        object GetPickQtyAndPlatform(string waybillNo, string customerId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 拣货托盘整托
        /// </summary>
        /// <param name="waybillNo"></param>
        /// <param name="customerId"></param>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        object PickByLpn(string waybillNo, string customerId, string lpnId);
#endif

        #endregion

        void QualityHold();

        #region 自动Hold和解Hold
        void AutoHoldByQuality();
        #endregion

        #region 迭代号5.0.2间接调整
        void GenFirstCountDetail2(string type, DTO.Edit.InvCountEditDTO invCountEditDTO);
        void BackInvCountConfirm(string InvCountId, List<decimal> LineIDs, string Reson);
        bool CheckInvCountIsAllSubmit(string id);
        void UpdateInvCountSubmitFlag(string id, bool IsComplate, List<decimal> LineIDs);
        void SetUserInvCountDetail(string InvCountId, List<decimal> LineIDs);
        object GetLocCloumnNoByLoc(string Code);
        void AddInvCountDetailFST(string INVCOUNT_ID, List<SaveInvCountDetailEditDTO> detailDTOs);
        List<object> GetInvQueryList(List<vinventory> invs);

        object GetReceiptGroupInfoByReceiptID(string receiptID);
        object GetPalletizedDetailGroupInfoByReceiptID(string receiptID);

        bool ChekcReceiptDetailLpnByLpnIsExist(ReceiptDetailLpnEditDTO receiptdetailLpnEditDTO);
#if CANNOT_COMPILE // nobody implements or calls it
        void UpdateReceiptDetailLpn(ReceiptDetailLpnEditDTO receiptdetailLpnEditDTO);
#endif

        lpn GetLpnInfoByID(string lpn);
        void UpdateLpn(string lpnId, string udf1);

        object GetSkuStockUpDetailByWayBillNo(string waybillNo, string tnNo, string CUSTOMER_ID);
        object GetStockUpDetailBySku(string waybillNo, string TrailerNumber, string CustomerrID, string SkuID);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Answers whether the inventory at Loc can be picked whole for this waybill, trailer,
        /// customer and SKU.
        /// </summary>
        bool CheckLocInvIsWholePick(string waybillNo, string TrailerNumber, string CustomerrID, string Sku, string Loc);
#endif
        #endregion
        #region 管理器收货、上架
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Returns one SyncResult per receipt, so a failure on one receipt can be reported without
        /// hiding the others.
        /// </summary>
        List<DTO.Other.SyncResult> BatchPalletizedReceivingByLpn(string lpnId, List<string> receiptIds, string loc);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        List<DTO.Other.SyncResult> CancleReceivingByLpn(string lpnId, List<string> receiptIds);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        string GetSuggestLoc(string lpnId, List<string> receiptIds);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        List<DTO.Other.SyncResult> PalletizedPutawayByLpn(string lpnId, List<string> receiptIds, string loc);
#endif
        #endregion


        /// <summary>
        /// lpn is optional and defaults to null, for receiving without a pallet.
        /// </summary>
        void RecevingBySku(string receiptID, string skuID, decimal receivedQty, DateTime productDate, string loc, string lpn = null);

        #region 波次
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 解除hold
        /// </summary>
        /// <param name="lots"></param>
        void UnHoldProductInvtransfer(string lots);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 波次拣货
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="skuId"></param>
        /// <param name="loc"></param>
        /// <param name="pickQty"></param>
        /// <param name="pickIds"></param>
        /// <param name="toLpnId"></param>
        void WavePick(string waveId, string skuId, string loc, decimal pickQty, List<string> pickIds, string toLpnId);
#endif
        #endregion


        /// <summary>
        ///  保存收费记录和费用单
        /// </summary>
        /// <param name="billCharge"></param>
        /// <returns></returns>
        string SaveBillingPayable(DTO.Other.BillingCharge billCharge, string paymentid, bool IsAutoAuditCredence = false);


        #region 联运物流三方对接
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 江苏空运获取运单号
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        string ProcessOrderJDYCDXSWaybillNo(string shippingOrderId);
#endif
        /// <summary>
        /// 获取物流运单号(没有真正对接，提供方规则)
        /// </summary>
        /// <param name="threeCarrierInterfaceDTO"></param>
        /// <returns></returns>
        DTO.Api.CarrierInterfaceResponse GetWayBill(ThreeCarrierInterfaceDTO threeCarrierInterfaceDTO);
        #endregion

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// pick时将托上lpn的inv加进来
        /// </summary>
        /// <param name="waveID"></param>
        /// <param name="Loc"></param>
        /// <param name="Lpn"></param>
        /// <param name="pickQty"></param>
        string WaveStockupPickByLpn(string waveID, string Loc, string Lpn, decimal pickQty);
#endif

        #region DM规则
        /// <summary>
        /// 同步营二仓dm规则
        /// </summary>
        /// <param name="dmRuleEditList"></param>
        void SyncDmRule(List<TTDalbedexDmRuleEditDTO> dmRuleEditList);

        /// <summary>
        /// 打托入库自动生成dmqty
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        List<object> CalcDmQtyByWaveId(string waveId);
        #endregion
    }
}
