using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Solvetra;
using SCM.WMS7.DTO.CustomsDeclaration.Solvetra;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.IService
{
    public interface ISolvetraService
    {
        #region 电子屏
        #endregion

        #region 收货       
        List<SyncResult> CreatedAndReceiving(List<SerialReceiving> serialReceivings);
        BarCodeResolveDTO BarCodeCheckAnalysis(string barcode);
#if CANNOT_COMPILE // nobody implements or calls it
        LocationQueryDTO GetSuggestLoc(string ownerId, string skuId, string tempLocUsage, decimal putawayQty);
#endif
        void UpdateLocationUdf(string loc, UDFSettingDTO UdfSetting);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 根据推荐库位上架（序列号）
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="serialNos"></param>
        /// <param name="suggestLoc"></param>
        /// <param name="isCheckLoc"></param>
        void PutawayDetailConfirmBySerailNos(string ownerId, string skuId, List<string> serialNos, string suggestLoc, bool isCheckLoc = true);
#endif
        #endregion

        #region 拣货、缺货、分配
        string CancelPickUpToOpenAndCreateMoveOrder(string orderId, string skuId, InvKey invKey, List<string> serialNos);
        List<SyncResult> SerialReceiving(List<SerialReceiving> serialReceivings);

        string AddressRegistration(string orderId);

        string SerialReplace(string fromSerial, string toSerial, bool IsCheckSerialInStock, string oldAssetCode, string newAssetCode);

#if CANNOT_COMPILE // nobody implements or calls it
        void ManualShipWithNoPick(List<ManualShipExecute> details, ShippingOrderAllocationOptions options);
#endif
        #endregion

        List<ShippingResult> ShippingOrderStatusUpdate(List<string> keyValues, int StatusStr);
    }
}
