/*
 * SetContainerType takes a container type string, and GetSettings returns the list of
 * ContainerSetting entries for one wave pick task.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerSettingDataProvide
{
    public interface IContainerSettingDataProvide
    {
        void SetContainerType(string containerType);
        List<ContainerSetting> GetSettings(WavePickTaskReturn task);
    }
}
