/*
 * Factory that produces the IContainerSettingMatch used to choose a ContainerSetting for a wave
 * pick task.
 */
namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerSettingMatch
{
    /// <summary>
    /// 容器设置算法工厂
    /// </summary>
    public interface IContainerSettingMatchFactory
    {
        IContainerSettingMatch CreateMatch();
    }
}
