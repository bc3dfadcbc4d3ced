/*
 * Reads wave_pick_task rows from the live table by default. The inherited SwitchToHistory moves
 * reads to the wave_pick_task_bak archive, with rows mapped back to wave_pick_task.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.HistoryRepository;

namespace SCM.WMS7.Service.Common.Repository.HistoryRepository.WavePickTask
{
    /// <summary>
    /// 波次拣货任务历史表
    /// </summary>
    public class WavePickTaskHistoryRepository : IncludeHistoryDataBase<wave_pick_task, wave_pick_task_bak>
    {
        public WavePickTaskHistoryRepository(IWmsWorkContext unity, CrudRepositoryBase repo)
            : base(unity, repo)
        {
        }
    }
}
