using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.CustomsDeclaration.Ixnorex;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 超层服务
    /// </summary>
    public interface IJZQService
    {
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// The area, row and zone lists narrow the orders returned.
        /// </summary>
        List<string> GetShippingOrderIDList(SearchParameters Search, List<string> areaidlist, List<string> rowList, List<string> zoneList);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 复核后定时更新应收金额
        /// </summary>
        List<SCM.WMS7.DTO.Other.SyncResult> RefreshReceivableAmount();
#endif

        /// <summary>
        /// A null pickQty leaves the quantity to the service; isSavePickInfo chooses whether picks
        /// are stored; both filters limit the pick lines and the inventory used.
        /// </summary>
        void PickBySku(string shippingOrderId, string skuId, decimal? pickQty, QueryModel pickFilter, bool isSavePickInfo, QueryModel invFilter, ShippingOrderOptions orderOptions = null);


        /// <summary>
        /// Same as PickBySku but across several orders for one sku.
        /// </summary>
        void MuliOrderManualPick(List<string> shippingOrderIds, string skuId, decimal? pickQty, QueryModel pickFilter, bool isSavePickInfo, QueryModel invFilter, ShippingOrderOptions orderOptions = null);

        /// <summary>
        /// 推荐上架库位
        /// </summary>
        /// <param name="areaidlist"></param>
        /// <param name="rowList"></param>
        /// <param name="zoneList"></param>
        /// <param name="extension"></param>
        void SetSearchParam(List<string> areaidlist, List<string> rowList, List<string> zoneList, string extension);

        /// <summary>
        /// 获取wave信息
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        List<WavePickInfo> GetWaveInfo(SearchParameters Search);
        /// <summary>
        /// 获取波次信息
        /// </summary>
        /// <param name="logMessageId"></param>
        /// <param name="areaidlist"></param>
        /// <param name="rowFilter"></param>
        /// <param name="zoneList"></param>
        /// <param name="strExtension"></param>
        /// <returns></returns>
        List<PickInfoWithLocInfo> GetMergeInfo(SearchParameters Search);

        /// <summary>
        /// // 取大散整
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="ownerId"></param>
        /// <param name="locId"></param>
        /// <returns></returns>
        string GetSkuCasePieceLoc(string skuId, string ownerId, string locId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Suggests a putaway location for a container of this sku on this receipt.
        /// </summary>
        string GetSuggestLoc(string receiptId, string skuId, string lpnId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Releases the locations held by the shipping order.
        /// </summary>
        void FreeLocation(string shippingOrderId);
#endif

        /// <summary>
        /// 更新库位的lpncount
        /// </summary>
        /// <param name="loc"></param>
        void AddLocationLpnCount(string loc, string receiptId);

        void UpdateShippingOrderDetailUdf(string shippingOrderId);

        /// <summary>
        /// Looks up the sku without an owner; the two string flags choose whether the lot template
        /// and pack details are included.
        /// </summary>
        VSkuListQueryDTO SearchSkuInfoNoOwnerId(string skuid, string isgetlottemplate, string isgetpacldetail);
    }
}
