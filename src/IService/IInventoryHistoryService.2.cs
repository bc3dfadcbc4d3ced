/*
 * Declares a parameterless SwitchToHistory and a search returning inventory history query DTOs,
 * with an optional equipmentType string.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IInventoryHistoryService
    {
        void SwitchToHistory();
        List<InventoryHistoryQueryDTO> Search(SearchParameters search, string equipmentType = "");
    }
}
