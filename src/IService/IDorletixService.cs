using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.IService;
using SCM.WMS7.DTO.Customization.Dorletix;
using SCM.WMS7.DTO.CustomsDeclaration.Dorletix;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Customer-specific receiving, transfer, picking and outbound flows.
    /// </summary>
    public interface IDorletixService
    {

        /// <summary>
        /// Receives by LPN; returns one SyncResult per outcome.
        /// </summary>
        List<SyncResult> ReceivingForLpn(List<ReceivingImportEditDTO> ReceivingImports);

        /// <summary>
        /// 修改出货单所关联的装车单号
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        string ModifyShippingTransport(string shippingOrderId, string lineId);


        /// <summary>
        /// Paged owner lookup with search parameters.
        /// </summary>
        List<OwnerQueryDTO> GetOwnerModeListByPage(SearchParameters searchParameters);

        /// <summary>
        /// Owner lookup by free text.
        /// </summary>
        List<OwnerQueryDTO> GetOwnerModeList(string queryText);

        /// <summary>
        /// Takes one bool that selects the location type.
        /// </summary>
        List<SuggestLocQueryDTO> SearchReturnReceiptLoc(bool loctype);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 退货拉托组托方法
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="loc"></param>
        /// <param name="lpns"></param>
        void ReturnReceivingForLpn(string receiptid, string loc, List<string> lpns);
#endif


        /// <summary>
        /// 退货入库匹配库位（整托收货）
        /// </summary>
        /// <param name="loc"></param>
        /// <returns></returns>
        string CheckReturnLoc(string loc,bool isRenLoc);

        /// <summary>
        /// Returns untyped rows.
        /// </summary>
        List<object> GetShippingOrderInfo();
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Returns untyped rows.
        /// </summary>
        List<object> GetLocConvergePercentage();
#endif
        /// <summary>
        /// otransferStatus and isCombine are passed through with the LPN.
        /// </summary>
        object GetInvOtransferDetails(string lpn,int otransferStatus,bool isCombine);

        /// <summary>
        /// Completes transfer lines against the advised location.
        /// </summary>
        string InvOtransferComplete(List<InvOtransferDetailEditDTO> invOtransferDetailEditDTOs, string adviseLoc);

        /// <summary>
        /// Takes lot, quantity, current location and a next-location flag; returns a location
        /// string.
        /// </summary>
        string DefaultRecommendLoc(string lot, decimal currentqty, bool isnextloc, string nowLoc);
        #region 正品仓移位策略

        /// <summary>
        /// Lists locations for one zone.
        /// </summary>
        List<SuggestLocQueryDTO> SerachZoneLoc(string zoneId);
        /// <summary>
        /// Locks one location by code.
        /// </summary>
        void LockLoc(string LOC);
        /// <summary>
        /// Saves one pack barcode.
        /// </summary>
        void SavePackBarcode(PackBarcodeEditDTO editDto);
        /// <summary>
        /// Deletes by barcode string.
        /// </summary>
        void DeletePackBarcode(string barcode);
        #endregion
        #region 定制功能
        /// <summary>
        /// Returns a string for the given id and lot.
        /// </summary>
        string DorleTixCopyReceiptInfo(string id, string lot);
        /// <summary>
        /// Confirms receiving at a location for a quantity, lot and barcode.
        /// </summary>
        void ConfirmReceivingFor(string receiptid, string loc,int backqty,string lot,string barcode);
        /// <summary>
        /// Takes a quantity and lot and returns a list of strings.
        /// </summary>
        List<string> GetSkipNumberList(int backqty, string lot);
        /// <summary>
        /// Takes the flag as a string and returns untyped rows.
        /// </summary>
        List<object> DefaultDamageLocs(string IS_DAMAGE_LOC);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Receives a list of locations into one receiving location and returns an untyped result.
        /// </summary>
        object DamageLocReceiveing(string ReceiveingLoc,List<string> LocRecevingDTOs);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Returns one SyncResult per outcome.
        /// </summary>
        List<SyncResult> ImportInvOtransferDetail(List<InvOtransferDetailImportDTO> importList);
#endif

        /// <summary>
        /// Saves one shipping barcode.
        /// </summary>
        void SaveShippingBarcode(ShippingBarcodeEditDTO editDto);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Paged; page starts at 1 and page size defaults to 10.
        /// </summary>
        object GetInvOtransferDetail(string loc, int currentPage = 1, int pageSize = 10);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Takes a code and a location.
        /// </summary>
        object GetInvOtransferInfo(string code,string loc);
#endif

        /// <summary>
        /// udf1 applies to every line passed.
        /// </summary>
        void UpdateInvOtransferDetail(string udf1, List<InvOtransferLineDTO> details);

        /// <summary>
        /// queryFlag is passed along with the search parameters.
        /// </summary>
        List<ShippingOrderQueryDTO> GetPickShippingOrder(SearchParameters searchParameters, string queryFlag);
        /// <summary>
        /// Returns untyped data for one order.
        /// </summary>
        object GetPickShippingOrderInfo(string id);
        /// <summary>
        /// Parses a scanned code in the context of an id.
        /// </summary>
        object BarCodeParsing(string code, string id);

        /// <summary>
        /// Picks one LPN at a location for the order.
        /// </summary>
        void ShippingPickByLpn(string id, string loc, string lpnId);
        /// <summary>
        /// Takes an employee string and returns an untyped result.
        /// </summary>
        object GetUsers(string eemployee);
        /// <summary>
        /// Saves the employee list for one order.
        /// </summary>
        void SaveShippingEmployee(string id, List<EmployDto> Employees);
        //转货通知明细导入
#if CANNOT_COMPILE // nobody implements or calls it
        List<SyncResult> SaveLoadTransferDetail(List<TransferPieceImportDTO> TransferPieceImportDTOS);
#endif

        /// <summary>
        /// Takes a line type and returns a receipt view.
        /// </summary>
        VReceiptListQueryDTO GetDorleTixReceipt(string line_type);
        /// <summary>
        /// Returns untyped detail rows.
        /// </summary>
        List<object> GetPickShippingOrderDetails(string OrderId);
        /// <summary>
        /// Picks by package code for one order.
        /// </summary>
        void PickForLpn(string OrderId, string PackageCode);
        /// <summary>
        /// Takes one barcode id.
        /// </summary>
        void CheckBarcode(string BARCODE_ID);
        /// <summary>
        /// OrderType is applied to every id passed; returns one SyncResult per outcome.
        /// </summary>
        List<SyncResult> GenerateIntransitAndReceipt(List<string> OrderIds, string OrderType);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// ExceuteDays is passed as an int with the owner id.
        /// </summary>
        void AutoReleaseStockInventory(string OwnerId, int ExceuteDays);
#endif

        /// <summary>
        /// WMS出库波次分配及拣货方法
        /// </summary>
        /// <param name="shippingOrderID"></param>
        /// <param name="LineID"></param>
        /// <returns></returns>
        List<SyncResult> AllcationAndPickByOrderID(string shippingOrderID,List<decimal> LineID,string lpn="",string loc="",DateTime? productDate=null, string vendorID="");

        /// <summary>
        /// 根据订单ID查询出库订单明细
        /// </summary>
        /// <param name="shippingOrderID"></param>
        /// <returns></returns>
        List<object> GetShippingDetailInfo(string shippingOrderID);
        /// <summary>
        /// 根据订单ID和第三方明细ID查询对应订单明细的可用库存数据
        /// </summary>
        /// <param name="shippingOrderID"></param>
        /// <param name="LineID"></param>
        /// <returns></returns>
        object GetvInvtoryView(string shippingOrderID, decimal LineID,string LOC,string queryType="20");


        /// <summary>
        /// 根据波次ID查询出波次下的出库订单明细
        /// </summary>
        /// <param name="waveID"></param>
        /// <returns></returns>
        List<object> GetShippingDetailInfoByWave(string waveID);


        /// <summary>
        /// 根据波次ID查询出波次已分配的拣货数据
        /// </summary>
        /// <param name="waveID"></param>
        /// <returns></returns>
        List<object> GetShippingPickInfoByWave(string waveID);

        /// <summary>
        /// 波次分配并拣货操作
        /// </summary>
        /// <param name="waveID"></param>
        /// <returns></returns>

#if CANNOT_COMPILE // nobody implements or calls it
        List<SyncResult> AllcationAndPickByWaveID(string waveID, string lpn="");
#endif
        /// <summary>
        ///根据订单ID和波次ID查询拣货明细
        /// </summary>
        /// <param name="shippingOrderID"></param>
        /// <param name="waveID"></param>
        /// <returns></returns>
        List<object> GetPickDetailList(string shippingOrderID, string waveID);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Attaches detail rows to one receipt.
        /// </summary>
        void ReceiptAttachReceiptDetails(string receiptid,List<ReceiptDetailEditDTO> details);
#endif

        /// <summary>
        /// Returns untyped summarised inventory.
        /// </summary>
        object GetSummaryInvs(QueryModel search);

        /// <summary>
        /// Returns untyped inventory rows.
        /// </summary>
        object GetInvs(QueryModel search);

        /// <summary>
        /// 检查库位是否允许混批
        /// </summary>
        /// <param name="search"></param>
        /// <param name="loc"></param>
        void CheckLocAllowMixLot(SearchParameters search,string loc);

        
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 按托出库
        /// </summary>
        /// <param name="shippingOrderID"></param>
        /// <param name="lpn"></param>
        void AllcationAndPickByLpn(string shippingOrderID, string lpn);
#endif
        #endregion

    }
}
