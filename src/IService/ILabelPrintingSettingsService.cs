/*
 * Declares label printing settings: search, save or update, delete by id, load for editing, and
 * working out a print id for a shipping order.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.IService
{
    public interface ILabelPrintingSettingsService
    {
        List<LabelPrintingSettingQueryDTO> GetLabelPrintingSettingQueryDTO(SearchParameters parameters);
        /// <summary>
        /// The same method saves or updates and returns the resulting edit DTO.
        /// </summary>
        LabelPrintingSettingEditDTO SaveOrUpdateEditDTO(LabelPrintingSettingEditDTO labelDto);
        List<SyncResult> DeleteByIDs(List<int> ids);
        LabelPrintingSettingEditDTO GetLabelPrintingSettingEditDTOById(int Id);
        /// <summary>
        /// Takes a shipping order view and a decimal weight and returns the print id as a string.
        /// </summary>
        string GetLabelPrintingSettingPrintID(VShippingOrderList soqueryDto, decimal weight);
    }
}
