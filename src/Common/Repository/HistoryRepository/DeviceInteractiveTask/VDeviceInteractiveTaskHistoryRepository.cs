/*
 * Reads v_device_interactive_task rows live by default. SwitchToHistory moves reads to
 * v_device_interactive_task_bak, mapped back to the live type.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Repository.HistoryRepository.DeviceInteractiveTask
{
    public class VDeviceInteractiveTaskHistoryRepository : IncludeHistoryDataBase<v_device_interactive_task, v_device_interactive_task_bak>
    {
        public VDeviceInteractiveTaskHistoryRepository(IWmsWorkContext unity, CrudRepositoryBase repo)
            : base(unity, repo)
        {
        }
    }
}
