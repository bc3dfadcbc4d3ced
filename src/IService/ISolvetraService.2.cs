/*
 * Declares a service for serial-number warehouse work. It covers serial receiving, barcode
 * analysis, suggested putaway locations, putaway confirmation by serial numbers, cancelling picks
 * into move orders, serial replacement, address registration, manual shipping without picking, and
 * shipping status updates.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Solvetra;
using SCM.WMS7.DTO.CustomsDeclaration.Solvetra;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISolvetraService
    {
        List<SyncResult> CreatedAndReceiving(List<SerialReceiving> serialReceivings);

        BarCodeResolveDTO BarCodeCheckAnalysis(string barcode);

        /// <summary>
        /// putawayQty is a decimal, matching the quantities used elsewhere in these services.
        /// </summary>
        LocationQueryDTO GetSuggestLoc(string ownerId, string skuId, string tempLocUsage, decimal putawayQty);

        void UpdateLocationUdf(string loc, UDFSettingDTO UdfSetting);

        /// <summary>
        /// isCheckLoc defaults to true when omitted.
        /// </summary>
        void PutawayDetailConfirmBySerailNos(string ownerId, string skuId, List<string> serialNos, string suggestLoc, bool isCheckLoc = true);

        /// <summary>
        /// Returns a string and takes an InvKey together with the serial numbers.
        /// </summary>
        string CancelPickUpToOpenAndCreateMoveOrder(string orderId, string skuId, InvKey invKey, List<string> serialNos);

        List<SyncResult> SerialReceiving(List<SerialReceiving> serialReceivings);

        string AddressRegistration(string orderId);

        /// <summary>
        /// IsCheckSerialInStock is a required flag here and has no default.
        /// </summary>
        string SerialReplace(string fromSerial, string toSerial, bool IsCheckSerialInStock, string oldAssetCode, string newAssetCode);

        void ManualShipWithNoPick(List<ManualShipExecute> details, ShippingOrderAllocationOptions options);

        /// <summary>
        /// Takes key values and an int status, and returns ShippingResult entries.
        /// </summary>
        List<ShippingResult> ShippingOrderStatusUpdate(List<string> keyValues, int StatusStr);
    }
}
