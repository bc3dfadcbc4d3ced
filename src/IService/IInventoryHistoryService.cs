/*
 * Declares a switch to inventory history and a search over history rows.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
using System.ServiceModel;

namespace SCM.WMS7.Service.IService
{
    public interface IInventoryHistoryService
    {
        /// <summary>
        /// Takes no arguments.
        /// </summary>
        void SwitchToHistory();

        /// <summary>
        /// equipmentType is optional and defaults to an empty string.
        /// </summary>
        List<InventoryHistoryQueryDTO> Search(SearchParameters search,string equipmentType="");
    }
}
