using System.Collections.Generic;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerSettingDataProvide
{
    /// <summary>
    /// 容器设置数据提供器
    /// </summary>
    public interface IContainerSettingDataProvide
    {
        /// <summary>
        /// 设置容器类型，允许比较多个容器类型的设置
        /// </summary>
        /// <param name="containerType"></param>
        void SetContainerType(string containerType);

        /// <summary>
        /// 指定属于多个目标类
        /// </summary>
        /// <returns></returns>
        List<ContainerSetting> GetSettings(WavePickTaskReturn task);
    }
}
