/*
 * Queries inventory history records for a search request, limited by the caller's data authority,
 * and returns them as DTOs. Dependencies come from the work context at construction, and
 * SwitchToHistory acts on the same repository instance that Search pages through.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository.HistoryRepository.Inv;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 历史数据库 查询实现
    /// </summary>
    public class InventoryHistoryServiceNew : IInventoryHistoryService
    {
        IWmsWorkContext _unity;
        CrudRepositoryBase _crud;
        UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        InventoryHistoryRepository inventoryHistoryRepository;
        WHConfigQueryDTO _wh;

        public InventoryHistoryServiceNew(IWmsWorkContext unity)
        {
            _unity = unity;
            this._crud = _unity.Resolve<CrudRepositoryBase>();
            _unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _wh = unity.Resolve<WHConfigQueryDTO>();

            this.inventoryHistoryRepository = _unity.Resolve<InventoryHistoryRepository>();
        }

        public void SwitchToHistory()
        {
            inventoryHistoryRepository.SwitchToHistory();
        }

        public List<InventoryHistoryQueryDTO> Search(SearchParameters search,string equipmentType="")
        {
            // Builds the authority condition from the search and the user's identity, scoped to
            // inventory history and the given equipment type.
            var authorityWhere = CommonMethod.FilterDataByUserIdentity<inventory_history, inventory_history>(search, MercyType.InventoryHistory, equipmentType, false);
            string pd_sqlWhere = "";
            // An empty condition leaves pd_sqlWhere as an empty string, so paging runs with only
            // the search's own filters; otherwise a space is put before the condition.
            if (authorityWhere.Length > 0)
            {
                pd_sqlWhere = pd_sqlWhere + " " + authorityWhere.ToString();
            }
            // ToList materialises the page before mapping.
            List<inventory_history> history = inventoryHistoryRepository.Repository.GetByPage(search, pd_sqlWhere, false).ToList();
            return history.Map<List<inventory_history>, List<InventoryHistoryQueryDTO>>();
        }
    }
}
