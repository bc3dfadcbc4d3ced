/*
 * Declares search, fetch, save and delete operations for SKU QC settings and for their detail
 * rows.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISkuQcSettingService
    {
        List<SkuQcSettingQueryDTO> Search(SearchParameters searchParameters);

        SkuQcSettingEditDTO Get(string id);

        /// <summary>
        /// Returns an edit DTO rather than nothing, unlike Delete.
        /// </summary>
        SkuQcSettingEditDTO Save(SkuQcSettingEditDTO skuQcSettingEditDTO);

        void Delete(List<string> ids);

        List<SkuQcSettingDetailQueryDTO> SearchDetail(SearchParameters searchParameters);

        SkuQcSettingDetailEditDTO GetDetail(string id);

        SkuQcSettingDetailEditDTO SvaeDetail(SkuQcSettingDetailEditDTO skuQcSettingDetailEditDTO);

        void DetailDetail(List<string> ids);
        /// <summary>
        /// Takes a list of detail DTOs and returns nothing, whereas SvaeDetail handles one detail
        /// and returns a DTO.
        /// </summary>
        void SaveDetails(List<SkuQcSettingDetailEditDTO> skuQcSettingDetails);
    }
}
