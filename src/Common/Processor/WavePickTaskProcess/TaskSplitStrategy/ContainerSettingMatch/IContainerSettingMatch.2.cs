using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerSettingMatch
{
    /// <summary>
    /// 容器设置匹配器,用于查找可以拆分的容器，基于维度查找
    /// </summary>
    public interface IContainerSettingMatch
    {
        /// <summary>
        /// 查找可用的拆分容器
        /// </summary>
        /// <param name="task">当前判断拆分对象</param>
        /// <returns></returns>
        ContainerSetting Match(WavePickTaskReturn task);
    }
}
