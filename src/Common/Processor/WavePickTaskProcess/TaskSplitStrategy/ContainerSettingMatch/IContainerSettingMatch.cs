/*
 * Picks a single ContainerSetting for a wave pick task, rather than the list that the settings
 * provider returns.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerArrange;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerSettingMatch
{
    public interface IContainerSettingMatch
    {
        ContainerSetting Match(WavePickTaskReturn task);
    }
}
