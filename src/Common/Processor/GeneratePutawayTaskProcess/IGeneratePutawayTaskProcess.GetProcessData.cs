/*
 * Returns generated putaway task details, each paired with a decimal, from one parameterless call.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayTaskProcess
{
    public interface IGeneratePutawayTaskProcess
    {
        Dictionary<putaway_task_detail, decimal> GetProcessData();
    }
}
