using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.CustomsDeclaration.Ixnorex;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IJZQService
    {
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// The same three lists (area, row, zone) also go to SetSearchParam.
        /// </summary>
        List<string> GetShippingOrderIDList(SearchParameters Search, List<string> areaidlist, List<string> rowList, List<string> zoneList);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 更新立即仓表体ReceivableAmount为0的应收单中的费用
        /// </summary>
        /// <returns></returns>
        List<SyncResult> RefreshReceivableAmount();
#endif


        /// <summary>
        /// pickQty is nullable. Separate QueryModels filter picks and inventory. orderOptions
        /// defaults to null.
        /// </summary>
        void PickBySku(string shippingOrderId, string skuId, decimal? pickQty, QueryModel pickFilter, bool isSavePickInfo, QueryModel invFilter, ShippingOrderOptions orderOptions = null);

        /// <summary>
        /// Multi-order version of PickBySku with the same optional parameters.
        /// </summary>
        void MuliOrderManualPick(List<string> shippingOrderIds, string skuId, decimal? pickQty, QueryModel pickFilter, bool isSavePickInfo, QueryModel invFilter, ShippingOrderOptions orderOptions = null);

        /// <summary>
        /// Takes the same three lists as GetShippingOrderIDList, plus an extension string.
        /// </summary>
        void SetSearchParam(List<string> areaidlist, List<string> rowList, List<string> zoneList, string extension);

        List<WavePickInfo> GetWaveInfo(SearchParameters Search);
        List<PickInfoWithLocInfo> GetMergeInfo(SearchParameters Search);

        string GetSkuCasePieceLoc(string skuId, string ownerId, string locId);

#if CANNOT_COMPILE // nobody implements or calls it
        string GetSuggestLoc(string receiptId, string skuId, string lpnId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        void FreeLocation(string shippingOrderId);
#endif

        void AddLocationLpnCount(string loc, string receiptId);

        void UpdateShippingOrderDetailUdf(string shippingOrderId);
        VSkuListQueryDTO SearchSkuInfoNoOwnerId(string skuid, string isgetlottemplate, string isgetpacldetail);
    }
}
