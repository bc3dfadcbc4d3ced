/*
 * Takes a bundle of quantity and inventory providers through SetProvides, plus a list of assembly
 * BOM details.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    public interface IAssemblyStockupDataProvide
    {
        void SetProvides(IAssemblyStockupDataProvides provides);

        void SetProcessData(List<assembly_bom_detail> bomDetails);
    }
}
