/*
 * Returns a list of sampling_container_task rows from a parameterless Fetch.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.SamplingContainerTask.FetchStrategy
{
    public interface IFetchTaskStrategy
    {
        List<sampling_container_task> Fetch();
    }
}
