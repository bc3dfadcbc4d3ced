using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.DALVAVEX;
using SCM.WMS7.DTO.CustomsDeclaration.DALVAVEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.Dalvavex;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface IDalvavexService
    {
        /// <summary>
        /// Rows to update are chosen by the filter, not by id, so the filter alone sets how many
        /// rows change.
        /// </summary>
        void UpdateLotAttributeByQeury(QueryModel filter, LotAttributeEditDTO lotAttribute);

        void ProcessShippingOrdderInvFlag(string shippingOrderId);

        /// <summary>
        /// The filter decides which receipt detail lots take the new attributes.
        /// </summary>
        void UpdateReceiptDetailLotByQeury(QueryModel filter, LotAttributeEditDTO lotAttribute);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Outcomes come back as a SyncResult list rather than a single value.
        /// </summary>
        List<SyncResult> WholeTrailerStockup(string vehicleNumber, string sortNo);
#endif

        /// <summary>
        /// damagedQty and replaceQty are separate, so the replacement amount need not equal the
        /// damaged amount. replaceInvFilter narrows which stock may be used.
        /// </summary>
        void DamagedReplacement(string shippingOrderId, string skuId, string replaceLoc, decimal damagedQty, decimal replaceQty, QueryModel replaceInvFilter);

        /// <summary>
        /// pickQty is taken only from inventory matching invFilter for this owner and sku.
        /// </summary>
        void AllocateToPick(string shippingOrderId, string ownerId, string skuId, decimal pickQty, QueryModel invFilter);

        /// <summary>
        /// 更新交运单信息(单独API)
        /// </summary>
        void UpdateShippingOrder(ShippingOrderEditDTO order);

#if CANNOT_COMPILE // nobody implements or calls it
        void FreeLocation(string shippingOrderId);
#endif

        /// <summary>
        /// 装车 - 更新配载单的运输方式、车牌号、司机姓名和udf
        /// </summary>
        void UpdateShippingOrderInfo(SearchParameters search, UDFSettingDTO udfDto, string waybillNo, string vehicleNumber, string driverName);

        /// <summary>
        /// Takes several warehouse ids but a single duty date.
        /// </summary>
        List<WorkDutyCompositeDto> SearchWorkDutyCompositeList(List<string> whgids, DateTime workDutyDate);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Saves many disassembly rows for one transfer and returns a SyncResult list.
        /// </summary>
        List<SyncResult> SaveInvTransferDisassemblys(List<InvTransferDisassemblyDTO> infos, string transferID);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// The line arrives as a string, unlike the decimal line ids used elsewhere.
        /// </summary>
        List<SyncResult> DeleteInvTransferDisassembly(string strLine, string transferID);
#endif

        void ReplaceLpnDetail(string transferID);

        LpnDetailLayer GetLpnLayerInfo(string caseId);

        List<LpnDetailLayer> GetOrgLpnLayerInfos(string lpnId);

        /// <summary>
        /// Both lpnId and caseId are passed alongside damagedQty, and the UDF settings are applied
        /// in the same call.
        /// </summary>
        void DamagedProcess(string shippingOrderId, string skuId, string toLoc, decimal damagedQty, string lpnId, string caseId,UDFSettingDTO udfSetting);

        void CrossWarehouseDelivery(string id);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// The two checks and LoadOrderShipped are all keyed by load id alone.
        /// </summary>
        void CheckLoadOrderPickedComplete(string loadId);
#endif

        void CheckLoadOrderShippedComplete(string loadId);

        void LoadOrderShipped(string loadId);

        /// <summary>
        /// lineId is decimal, matching the other detail line keys.
        /// </summary>
        void SkuReplacePrcocess(string shippingOrderId,decimal lineId);

        void AutoPalletized(AutoPalletizedRequestDTO param);


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// All input comes through one DTO.
        /// </summary>
        void ChangeReceiptLpnSku(ChangeSkuEditDTO dto);
#endif
    }
}
