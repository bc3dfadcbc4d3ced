/*
 * Returns a list of generated putaway_detail records from a parameterless call.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess
{
    public interface IGeneratePutawayDetailProcess
    {
        List<putaway_detail> GetProcessData();
    }
}
