/*
 * Reads v_wave_pick_task_detail_list rows live by default. SwitchToHistory moves reads to
 * v_wave_pick_task_detail_bak, mapped back to v_wave_pick_task_detail_list.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.HistoryRepository;

namespace SCM.WMS7.Service.Common.Repository.HistoryRepository.WavePickTask
{
    public class WavePickTaskDetailHistoryRepository : IncludeHistoryDataBase<v_wave_pick_task_detail_list, v_wave_pick_task_detail_bak>
    {
        public WavePickTaskDetailHistoryRepository(IWmsWorkContext unity, CrudRepositoryBase repo)
            : base(unity, repo)
        {
        }
    }
}
