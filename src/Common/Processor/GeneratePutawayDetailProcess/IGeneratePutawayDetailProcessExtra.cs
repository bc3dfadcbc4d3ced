/*
 * Variant of putaway detail generation that pairs each putaway_detail with a decimal value.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess
{
    public interface IGeneratePutawayDetailProcessExtra
    {
        Dictionary<putaway_detail, decimal> GetProcessData();
    }
}
