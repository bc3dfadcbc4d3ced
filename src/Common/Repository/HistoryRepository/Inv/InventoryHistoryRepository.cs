/*
 * Reads inventory_history rows from the live table by default. The inherited SwitchToHistory moves
 * reads to inventory_history_bak, with archived rows mapped back to inventory_history.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.HistoryRepository;

namespace SCM.WMS7.Service.Common.Repository.HistoryRepository.Inv
{
    /// <summary>
    /// 出入库历史表
    /// </summary>
    public class InventoryHistoryRepository : IncludeHistoryDataBase<inventory_history, inventory_history_bak>
    {
        public InventoryHistoryRepository(IWmsWorkContext unity, CrudRepositoryBase repo)
            : base(unity, repo)
        {
        }
    }
}
