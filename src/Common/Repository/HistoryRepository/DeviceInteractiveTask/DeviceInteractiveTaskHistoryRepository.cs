/*
 * Reads device_interactive_task rows from the live table by default. The inherited SwitchToHistory
 * moves reads to device_interactive_task_bak, with rows mapped back to device_interactive_task.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.HistoryRepository;

namespace SCM.WMS7.Service.Common.Repository.HistoryRepository.DeviceInteractiveTask
{

    public class DeviceInteractiveTaskHistoryRepository : IncludeHistoryDataBase<device_interactive_task, device_interactive_task_bak>
    {
        public DeviceInteractiveTaskHistoryRepository(IWmsWorkContext unity, CrudRepositoryBase repo)
            : base(unity, repo)
        {
        }
    }
}
