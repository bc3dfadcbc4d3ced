/*
 * Exposes wave_pick_task_detail rows, each mapped to a decimal, through Data.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.ShippingContainer
{
    public interface IWaveTaskProcessDataProvider
    {
        Dictionary<wave_pick_task_detail, decimal> Data { get; }
    }
}
