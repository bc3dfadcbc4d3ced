/*
 * Declares the QC setting service contract: search, get, save and delete settings and their
 * details, plus batch saving of details.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    public interface ISkuQcSettingService
    {
        List<SkuQcSettingQueryDTO> Search(SearchParameters searchParameters);
        SkuQcSettingEditDTO Get(string id);
        /// <summary>
        /// The save methods return the edit DTO to the caller instead of void.
        /// </summary>
        SkuQcSettingEditDTO Save(SkuQcSettingEditDTO skuQcSettingEditDTO);
        void Delete(List<string> ids);
        List<SkuQcSettingDetailQueryDTO> SearchDetail(SearchParameters searchParameters);
        SkuQcSettingDetailEditDTO GetDetail(string id);
        SkuQcSettingDetailEditDTO SvaeDetail(SkuQcSettingDetailEditDTO skuQcSettingDetailEditDTO);
        void DetailDetail(List<string> ids);
        /// <summary>
        /// Saves a whole list of detail DTOs in one call and returns nothing.
        /// </summary>
        void SaveDetails(List<SkuQcSettingDetailEditDTO> skuQcSettingDetails);
    }
}
