/*
 * Declares search, single lookup, create, batch add, edit and delete operations for
 * area_use_carton_setting records.
 */
using System.Collections.Generic;
using SCM.WMS7.DataProvider.Views;
using SCM.WMS7.DTO.Customization.DALBEDEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface IAreaUseCartonSettingService
    {
        List<area_use_carton_setting> Search(SearchParameters search);
        area_use_carton_setting Get(string id);
        string Create(AreaUseCartonSettingEditDTO editDto);
        /// <summary>
        /// Returns one string for the whole batch, not one per DTO.
        /// </summary>
        string BatchAdd(List<AreaUseCartonSettingEditDTO> editDtos);
        void Edit(AreaUseCartonSettingEditDTO editDto);
        /// <summary>
        /// Takes ids as a single string, so how several ids are separated is left to the
        /// implementation.
        /// </summary>
        void delete(string ids);
    }
}
