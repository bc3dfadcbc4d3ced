using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerSettingDataProvide
{
    /// <summary>
    /// 容器设置数据提供器工厂
    /// </summary>
    public interface IContainerSettingDataProvideFactory
    {
        /// <summary>
        /// 创建数据提供策略
        /// </summary>
        /// <returns></returns>
        List<ContainerSettingCategoryProvide> Create();
    }
}
