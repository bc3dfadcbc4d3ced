/*
 * Reads device_interactive_task_detail rows from the live table by default. The inherited
 * SwitchToHistory moves reads to the device_interactive_task_dbak archive, with rows mapped back
 * to device_interactive_task_detail.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository.HistoryRepository;

namespace SCM.WMS7.Service.Common.Repository.HistoryRepository.DeviceInteractiveTask
{
    public class DeviceInteractiveTaskDetailHistoryRepository : IncludeHistoryDataBase<device_interactive_task_detail,device_interactive_task_dbak>
    {
        public DeviceInteractiveTaskDetailHistoryRepository(IWmsWorkContext unity, CrudRepositoryBase repo)
            : base(unity, repo)
        {
        }
    }
}
