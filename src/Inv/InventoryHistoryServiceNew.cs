/*
 * Runs paged, user-filtered queries over inventory history rows and returns them as query DTOs.
 * Search builds a user-identity filter fragment, appends it as extra WHERE text for the history
 * repository's paged query, then maps the entities to InventoryHistoryQueryDTO. SwitchToHistory
 * hands off to the same repository, so both methods act on that shared object.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.CustomException;
using SCM.RoleManage.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.NetCore.DependencyInjection;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common.Repository.HistoryRepository.Inv;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Inv
{
    public class InventoryHistoryServiceNew : IInventoryHistoryService
    {
        IWmsWorkContext _unity;
        CrudRepositoryBase _crud;
        UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
      
        InventoryHistoryRepository inventoryHistoryRepository;

        WHConfigQueryDTO _wh;
 
        public void SwitchToHistory()
        {
           
            inventoryHistoryRepository.SwitchToHistory();
        }
       
        public List<InventoryHistoryQueryDTO> Search(SearchParameters search, string equipmentType = "")
        {
            // Builds the filter fragment that limits rows to what the current user may see for the
            // InventoryHistory type, with all-owner searching turned off.
            StringBuilder sb = CommonMethod.FilterDataByUserIdentity<inventory_history, inventory_history>(search, MercyType.InventoryHistory, equipmentType, searchAllOwner: false);

            string extraWhere = string.Empty;
            // An empty builder adds nothing, so the extra condition stays empty and only the
            // search's own conditions apply.
            if (sb.Length > 0)
            {
                extraWhere += " " + sb.ToString();
            }

            // The leading space keeps the fragment from running into the repository's own SQL
            // text.
            var list = inventoryHistoryRepository.Repository.GetByPage(search, extraWhere, false).ToList();

            List<InventoryHistoryQueryDTO> result = AutoMapperTool.Map<List<inventory_history>, List<InventoryHistoryQueryDTO>>(list);
            return result;
        }
    }
}
