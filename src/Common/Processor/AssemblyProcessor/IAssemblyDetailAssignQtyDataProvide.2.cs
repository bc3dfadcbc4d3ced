/*
 * Tells whether an assembly BOM detail has a quantity and returns it as a decimal.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    public interface IAssemblyDetailAssignQtyDataProvide
    {
        bool HasQty(assembly_bom_detail detail);
        decimal GetQty(assembly_bom_detail detail);
    }
}
