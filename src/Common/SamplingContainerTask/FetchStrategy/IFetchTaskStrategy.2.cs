/*
 * Fetch strategy for sampling container tasks, returning sampling_container_task records through a
 * parameterless Fetch.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.SamplingContainerTask.FetchStrategy
{
    public interface IFetchTaskStrategy
    {
        List<sampling_container_task> Fetch();
    }
}
