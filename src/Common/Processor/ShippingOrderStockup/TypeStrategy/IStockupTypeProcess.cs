/*
 * Process takes vinventory rows, rotation rule details and an array of traced field names, and
 * returns a vinventory list.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.ShippingOrderStockup.TypeStrategy
{
    public interface IStockupTypeProcess
    {
        List<vinventory> Process(List<vinventory> invs, List<rotation_rule_detail> rotations, string[] tracedFields);
    }
}
