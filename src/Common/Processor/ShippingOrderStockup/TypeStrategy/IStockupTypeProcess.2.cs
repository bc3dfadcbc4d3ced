/*
 * Processes inventory rows against rotation rules and traced field names, returning a list of
 * vinventory.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.ShippingOrderStockup.TypeStrategy
{
    public interface IStockupTypeProcess
    {
        List<vinventory> Process(List<vinventory> invs,List<rotation_rule_detail> rotations, string[] tracedFields);
    }
}
