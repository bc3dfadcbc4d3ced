using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerArrange;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.TaskContainerCapacity
{
    /// <summary>The task details that go into one container, with the capacity they take.</summary>
    public class TaskContainerCapacity
    {
        public List<WavePickTaskReturn> Details { get; set; }

        public ContainerCapacity Capacity { get; set; }
    }
}
