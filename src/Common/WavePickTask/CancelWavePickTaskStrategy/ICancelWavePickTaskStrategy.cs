/*
 * CancelWavePickTask takes no arguments. IWavePickTaskData accepts the tasks either as id strings
 * or as loaded wave_pick_task entities.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.WavePickTask.CancelWavePickTaskStrategy
{
    public interface ICancelWavePickTaskStrategy
    {
        void CancelWavePickTask();
    }

    public interface IWavePickTaskData
    {
        void SetTaskIds(List<string> taskIds);
        void SetTasks(List<wave_pick_task> tasks);
    }
}
