/*
 * Reads device_interactive_task_resp rows from the live table by default. The inherited
 * SwitchToHistory moves reads to device_interactive_task_rbak, with rows mapped back to
 * device_interactive_task_resp.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.HistoryRepository;

namespace SCM.WMS7.Service.Common.Repository.HistoryRepository.DeviceInteractiveTask
{
    public class DeviceInteractiveTaskRespHistoryRepository : IncludeHistoryDataBase<device_interactive_task_resp, device_interactive_task_rbak>
    {
        public DeviceInteractiveTaskRespHistoryRepository(IWmsWorkContext unity, CrudRepositoryBase repo)
            : base(unity, repo)
        {
        }
    }
}
