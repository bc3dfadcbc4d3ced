/*
 * Sets wave pick task input either as a list of task IDs or as wave_pick_task records.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.WavePickTask.CancelWavePickTaskStrategy
{
    public interface IWavePickTaskData
    {
        void SetTaskIds(List<string> taskIds);

        void SetTasks(List<wave_pick_task> tasks);
    }
}
