/*
 * Receives the vas pick details for a cancel pick, each mapped to a decimal quantity.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public interface IVasOrderCancelPickDataProvide
    {
        void SetProcessData(Dictionary<vas_pick_detail, decimal> processData);
    }
}
