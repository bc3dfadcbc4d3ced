/*
 * Variant of putaway task generation that pairs each putaway_task_detail with a string.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayTaskProcess
{
    public interface IGeneratePutawayTaskProcessExtra
    {
        Dictionary<putaway_task_detail, string> GetProcessData();
    }
}
