/*
 * The batch history methods take lists of order ids and return SyncResult lists. Most of the
 * charge, labour and shipping methods return nothing. CalcCostByPriceMethod returns a decimal
 * computed from a price method id and an order id.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Mivirio;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for fee, charge, labour and inventory history operations in the Mivirio area.
    /// </summary>
    public interface IMivirioService
    {
        List<SyncResult> ReceiptAdditionRecordInventoryHistory(List<string> orderIds);

        List<SyncResult> OubboundAdditionRecordInventoryHistory(List<string> orderIds);
        List<v_mivirio_fee_detail> GetChargeTypeDetails(SearchParameters searchParameters);
        decimal CalcCostByPriceMethod(string priceMethodId, string orderId);
        void RecordVasCharge(string vasChargeId);
        void WmsPickDetailAreaIdToTms(List<string> orderIds, string operateType = "");

        /// <summary>
        /// SaveVasCharge takes an owner id and a billing business type, which
        /// SaveAdditionDetailsVasCharge does not. Both take the order id and a list of
        /// CHARGE_DETAIL.
        /// </summary>
        void SaveVasCharge(string ownerId, string orderId, List<CHARGE_DETAIL> details,
            string billingBusinessTypeSc);

        void SaveAdditionDetailsVasCharge(string orderId, List<CHARGE_DETAIL> details);

        void SaveLaborData(List<TTMivirioLaborDataStatisticsEditDTO> laborDataDtoList);

        /// <summary>
        /// guids is passed as one string rather than as a list.
        /// </summary>
        void UpdateInventoryHistoryInvoiceId(string billingId,string guids);
        void ShippingByShippingContainerId(string shippingContainerId);

        List<DTO.CustomsDeclaration.Mivirio.SkuZoneAreaEmptyLocInfo> GetSkuZoneAreaEmptyLocInfo(string ownerId, List<string> skuIds);
    }
}
