/*
 * Declares label printing settings maintenance keyed by int ids: search, save or update returning
 * an edit DTO, batch delete with SyncResults, lookup by id, and choosing a print id from a
 * shipping order and a weight.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;


namespace SCM.WMS7.Service.IService
{
    public interface ILabelPrintingSettingsService
    {
        List<LabelPrintingSettingQueryDTO> GetLabelPrintingSettingQueryDTO(SearchParameters parameters);
        LabelPrintingSettingEditDTO SaveOrUpdateEditDTO(LabelPrintingSettingEditDTO labelDto);
        List<SyncResult> DeleteByIDs(List<int> ids);
        LabelPrintingSettingEditDTO GetLabelPrintingSettingEditDTOById(int Id);
        string GetLabelPrintingSettingPrintID(VShippingOrderList soqueryDto,decimal weight);       
    }
}
