/*
 * Stockup strategy for when no stockup type is set: inventory comes back untouched, neither merged
 * nor reordered, whatever rotations or traced fields are passed.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.ShippingOrderStockup.TypeStrategy
{
    /// <summary>
    /// null备货类型处理过程
    /// </summary>
    public class NullStockupTypeProcess : IStockupTypeProcess
    {
        public List<vinventory> Process(List<vinventory> invs, List<rotation_rule_detail> rotations, string[] tracedFields)
        {
            return invs;
        }
    }
}
