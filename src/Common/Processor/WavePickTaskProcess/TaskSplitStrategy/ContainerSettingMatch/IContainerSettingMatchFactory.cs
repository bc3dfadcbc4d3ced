/*
 * Creates an IContainerSettingMatch with no arguments, so no task data is passed at creation time.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerArrange;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerSettingMatch
{
    public interface IContainerSettingMatchFactory
    {
        IContainerSettingMatch CreateMatch();
    }
}
