using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerSettingDataProvide
{
    /// <summary>
    /// Creates the container setting providers, one list entry per category.
    /// </summary>
    public interface IContainerSettingDataProvideFactory
    {
#if CANNOT_COMPILE // no implementation or caller; ContainerSettingCategoryProvide has no members
        List<ContainerSettingCategoryProvide> Create();
#endif
    }
}
