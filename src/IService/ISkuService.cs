using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization.QS.QSEDP;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using SCM.WMS7.DTO.Customization.QS.QSEDP.WaveManagement;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Item master service: item data, rules, packs, replenishment lines, putaway locations, vendor
    /// links and barcodes.
    /// </summary>
    public interface ISkuService
    {
        List<SkuQueryDTO> GetSkuQueryByParam(SearchParameters seachParameters);
        List<SkuRuleQueryDTO> GetSkuRuleQueryByParam(SearchParameters args);
        /// <summary>
        /// Returns one result object per input entry, so callers can match outcomes to the
        /// submitted list.
        /// </summary>
        List<object> SaveSku(List<SkuEditDTO> objectList);
        SkuEditDTO GetSkuEditDtoById(SkuQueryDTO skuQuery);
        string UpdateIsActive(List<SkuEditDTO> skuDtoList);
        SkuRuleEditDTO GetSkuRuleEditDtoById(SkuRuleQueryDTO skuRuleQuery);
        /// <summary>
        /// Takes the item ids as a single string, not a list, and reports a result per item.
        /// </summary>
        List<SyncResult> DeleteSkuById(string skuIds);
        List<SkuPackQueryDTO> GetSkuPackQueryByParam(SearchParameters seachParameters);
        List<SkuReplenishmentQueryDTO> GetSkuReplenishmentQueryByParam(SearchParameters seachParameters);
        List<object> SaveSkuReplenishment(List<SkuReplenishmentEditDTO> objectList);
        ///<summary>
        ///建立補貨線
        ///</summary>
        void CreateSkuReplenishment(SkuReplenishmentEditDTO skuRepDto);
        /// <summary>
        /// 修改补货线
        /// </summary>
        /// <param name="skuRepDto"></param>
        void EditSkuReplenishment(SkuReplenishmentEditDTO skuRepDto);
        SkuReplenishmentEditDTO GetSkuReplenishmentById(SkuReplenishmentQueryDTO skuReplenishmentQueryDTO);
        bool DeleteSkuReplenishment(SkuReplenishmentQueryDTO skuReplenishmentQueryDTO);
        List<vSkuPutawayQueryDTO> GetSkuPutawayQueryByParam(SearchParameters seachParameters);
        bool DeletePutawayLoc(SkuPutawayQueryDTO skuPutawayQuery);
        List<string> SaveSkuPutawayLoc(SkuPutawayEditDTO skuPutawayEditDTO);
        /// <summary>
        /// The isPLU flag changes how the rule decides whole-pack handling, so pass it to match the
        /// calling flow.
        /// </summary>
        bool IsWholePack(sku_rule sku, bool isPLU);
        /// <summary>
        /// Looks up the rule that applies to one item under one owner.
        /// </summary>
        sku_rule GetValidRule(string ownerId, string skuId);
        /// <summary>
        /// Only the fields named in fieldlist are written for the record identified by id.
        /// </summary>
        List<SyncResult> SaveEditFields(SkuEditDTO skuDto, string id, string fieldlist);
        /// <summary>
        /// Depends on the warehouse configuration passed in, so the same item can resolve
        /// differently per warehouse.
        /// </summary>
        sku_loc GetLastPtLoc(string ownerid, string skuid, WHConfigQueryDTO WhConfigDto);
        List<sku> GetSkus(string ownerId,List<string> skuIds);
        SkuRelatedVendorEditDTO GetSkuRelatedVendor(SkuRelatedVendorQueryDTO srchDto);
        List<SkuRelatedVendorQueryDTO> GetSkuRelatedVendorList(SearchParameters seachParameters);
        List<SyncResult> DeteleSkuRelatedVendor(SkuRelatedVendorQueryDTO srchDto);
        string SaveSkuRelatedVendor(SkuRelatedVendorEditDTO skuRelatedVendorDto);
        List<SyncResult> SaveBatchAddSkuRelatedVendor(SkuRelatedVendorQueryDTO srchDto);
        SkuPackEditDTO GetEditSkuPack(SkuPackEditDTO skuPack);
        List<SyncResult> SaveEditSkuPacks(List<SkuPackEditDTO> skuPacks);
        List<SyncResult> DeleteSkuPacks(List<SkuPackEditDTO> list);
        /// <summary>
        /// With the default isEmptyOverrid of true, empty group values may overwrite stored ones;
        /// pass false to keep them.
        /// </summary>
        void UpdateGroup(string ownerId, string skuId, SkuGroupInfo skuGroup, bool isEmptyOverrid = true);
        List<sku_replenishment> SearchSkuReplenishment(SearchParameters search);
        /// <summary>
        /// Sets up the per-item records for an owner and item pair.
        /// </summary>
        void Init(string ownerId, string skuId);
        void UpdateSkuRule(SkuRuleEditDTO rule);
        void UpdateSkuUdf(UDFSettingDTO udf);
        List<SkuQueryDTO> GetSkuByClassIds(List<string> skuQuery);
        void CreateSkuBarcode(List<SkuBarcodeListQueryDTO> barcodeDtoList);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Area ids come as one string while item ids come as a list.
        /// </summary>
        List<SkuInventoryDTO> GetZoneSkuInventoryList(List<string> skuids, string areaids);
#endif
        string GetPackId(string ownerId,string skuId);

    }
}
