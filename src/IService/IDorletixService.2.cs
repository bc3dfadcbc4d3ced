using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Customization.Dorletix;
using SCM.WMS7.DTO.CustomsDeclaration.Dorletix;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Receiving, transfer and picking for one customer. Many members return untyped object or
    /// List&lt;object&gt;, so callers must know the shape of the result.
    /// </summary>
    public interface IDorletixService
    {
        /// <summary>
        /// (LPN收货)
        /// </summary>
        /// <param name="ReceivingImports"></param>
        /// <returns></returns>
        List<SyncResult> ReceivingForLpn(List<ReceivingImportEditDTO> ReceivingImports);
        /// <summary>
        /// 修改出库单配送方式
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        string ModifyShippingTransport(string shippingOrderId, string lineId);

        /// <summary>
        /// 分页查询货主对象
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerQueryDTO> GetOwnerModeListByPage(DynamicSearch.SearchParameters searchParameters);

        /// <summary>
        /// 查询货主对象(根据,拼接搜索条件)
        /// </summary>
        /// <param name="queryText"></param>
        /// <returns></returns>
        List<OwnerQueryDTO> GetOwnerModeList(string queryText);

        /// <summary>
        /// 根据入库类型查询退货对象推荐库位
        /// </summary>
        /// <returns></returns>
        List<SuggestLocQueryDTO> SearchReturnReceiptLoc(bool loctype);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// LPN退货收货
        /// </summary>
        /// <returns></returns>
        void ReturnReceivingForLpn(string receiptid,string loc,List<string>lpns);
#endif

        /// <summary>
        /// LPN退货收货验证回流区入库
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="lpns"></param>
        string CheckReturnLoc(string loc, bool isRenLoc);

        /// <summary>
        /// 获取出库单条码
        /// </summary>
        /// <returns></returns>
        public List<object> GetShippingOrderInfo();

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 库区聚合度
        /// </summary>
        /// <returns></returns>
        List<object> GetLocConvergePercentage();
#endif

        /// <summary>
        /// 获取移库明细，单人操作一个移库单
        /// </summary>
        /// <param name="lpn"></param>
        /// <param name="otransferStatus"></param>
        /// <param name="isCombine"></param>
        /// <returns></returns>
        object GetInvOtransferDetails(string lpn, int otransferStatus , bool isCombine);
        /// <summary>
        /// 移库完成
        /// </summary>
        /// <param name="invOtransferDetailEditDTOs"></param>
        /// <param name="adviseLoc"></param>
        string InvOtransferComplete(List<InvOtransferDetailEditDTO> invOtransferDetailEditDTOs, string adviseLoc);

        /// <summary>
        /// 获取默认推荐库位
        /// </summary>
        /// <param name="lot"></param>
        /// <param name="currentqty"></param>
        /// <param name="isnextloc"></param>
        /// <param name="nowLoc"></param>
        /// <returns></returns>
        string DefaultRecommendLoc(string lot,decimal currentqty,bool isnextloc,string nowLoc);

        /// <summary>
        /// 查询库区库位
        /// </summary>
        /// <param name="zoneId"></param>
        /// <returns></returns>
        List<SuggestLocQueryDTO> SerachZoneLoc(string zoneId);

        /// <summary>
        /// 锁定库位
        /// </summary>
        /// <param name="LOC"></param>
        void LockLoc(string LOC);

        /// <summary>
        /// Pack barcodes are saved from a DTO.
        /// </summary>
        void SavePackBarcode(PackBarcodeEditDTO editDto);

        /// <summary>
        /// Deletion takes only the barcode string.
        /// </summary>
        void DeletePackBarcode(string barcode);

        /// <summary>
        /// 上架任务按供应商汇总数据
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lot"></param>
        /// <returns></returns>
        string DorleTixCopyReceiptInfo(string id, string lot);

        /// <summary>
        /// backqty is an int here, while DefaultRecommendLoc takes its quantity as a decimal.
        /// </summary>
        void ConfirmReceivingFor(string receiptid, string loc, int backqty, string lot, string barcode);
        /// <summary>
        /// 上架货品校验
        /// </summary>
        /// <param name="lpn"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        List<string> GetSkipNumberList(int backqty, string lot);
        /// <summary>
        /// 破损品默认库位
        /// </summary>
        /// <param name="IS_DAMAGE_LOC"></param>
        /// <returns></returns>
        public List<object> DefaultDamageLocs(string IS_DAMAGE_LOC);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 破损品收货
        /// </summary>
        /// <param name="ReceiveingLoc"></param>
        /// <param name="LocRecevingDTOs"></param>
        /// <returns></returns>
        object DamageLocReceiveing(string ReceiveingLoc, List<string> LocRecevingDTOs);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 移库完成的任务导入
        /// </summary>
        /// <param name="importList"></param>
        List<SyncResult> ImportInvOtransferDetail(List<InvOtransferDetailImportDTO> importList);
#endif

        /// <summary>
        /// Shipping barcodes are saved from a DTO, in the same way as pack barcodes.
        /// </summary>
        void SaveShippingBarcode(ShippingBarcodeEditDTO editDto);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 根据id获取清单详情
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public object GetInvOtransferDetail(string loc,int currentPage = 1, int pageSize = 10);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取最早待移位库位
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        object GetInvOtransferInfo(string code,string loc);
#endif

        /// <summary>
        /// One udf1 value goes with the whole list of transfer lines.
        /// </summary>
        void UpdateInvOtransferDetail(string udf1, List<InvOtransferLineDTO> details);

        /// <summary>
        /// SearchParameters is reached through the DynamicSearch alias, because this file imports
        /// only the DynamicSearch.Model namespace directly. queryFlag is passed separately from the
        /// search parameters.
        /// </summary>
        List<ShippingOrderQueryDTO> GetPickShippingOrder(DynamicSearch.SearchParameters searchParameters, string queryFlag);

        object GetPickShippingOrderInfo(string id);

        /// <summary>
        /// Takes both the code to parse and an id.
        /// </summary>
        object BarCodeParsing(string code, string id);

        /// <summary>
        /// Order, location and LPN are all given by the caller.
        /// </summary>
        void ShippingPickByLpn(string id, string loc ,string lpnId);

        object GetUsers(string eemployee);

        /// <summary>
        /// Takes a whole list of employees for one id in a single call.
        /// </summary>
        void SaveShippingEmployee(string id, List<EmployDto> Employees);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 拣货单序号导入
        /// </summary>
        /// <param name="PickPieceImportDTOS"></param>
        List<SyncResult> SaveLoadTransferDetail (List<TransferPieceImportDTO> TransferPieceImportDTOS);
#endif

        /// <summary>
        /// 获取最近的收货单Id
        /// </summary>
        /// <returns></returns>
        VReceiptListQueryDTO GetDorleTixReceipt(string line_type);

        List<object> GetPickShippingOrderDetails(string OrderId);

        /// <summary>
        /// Picks one package code against one order.
        /// </summary>
        public void PickForLpn(string OrderId, string PackageCode);

        public void CheckBarcode(string BARCODE_ID);

        /// <summary>
        /// OrderType applies to every id in OrderIds; the result is a list of SyncResult.
        /// </summary>
        List<SyncResult> GenerateIntransitAndReceipt(List<string> OrderIds, string OrderType);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// ExceuteDays is an int count of days for the given owner.
        /// </summary>
        void AutoReleaseStockInventory(string OwnerId, int ExceuteDays);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// LineID is a list of decimal line numbers. lpn, loc and vendorID default to empty
        /// strings, not null, and productDate defaults to null.
        /// </summary>
        List<SyncResult> AllcationAndPickByOrderID(string shippingOrderID, List<decimal> LineID, string lpn = "", string loc = "", DateTime? productDate = null, string vendorID = "");
#endif
        List<object> GetShippingDetailInfo(string shippingOrderID);
        /// <summary>
        /// LineID is a single decimal line number here; queryType defaults to the string "20".
        /// </summary>
        object GetvInvtoryView(string shippingOrderID, decimal LineID, string LOC, string queryType = "20");
        List<object> GetShippingDetailInfoByWave(string waveID);
        List<object> GetShippingPickInfoByWave(string waveID);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// lpn defaults to an empty string, as in AllcationAndPickByOrderID.
        /// </summary>
        List<SyncResult> AllcationAndPickByWaveID(string waveID, string lpn = "");
#endif
        /// <summary>
        /// Takes an order id and a wave id together.
        /// </summary>
        List<object> GetPickDetailList(string shippingOrderID, string waveID);
#if CANNOT_COMPILE // nobody implements or calls it
        void ReceiptAttachReceiptDetails(string receiptid, List<ReceiptDetailEditDTO> details);
#endif
        /// <summary>
        /// Takes a QueryModel, not the SearchParameters used elsewhere in this file.
        /// </summary>
        object GetSummaryInvs(QueryModel search);
        object GetInvs(QueryModel search);
        /// <summary>
        /// Returns nothing and takes the search together with one location.
        /// </summary>
        void CheckLocAllowMixLot(DynamicSearch.SearchParameters search, string loc);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Order and LPN only; no location or line numbers.
        /// </summary>
        void AllcationAndPickByLpn(string shippingOrderID, string lpn);
#endif
    }
}
