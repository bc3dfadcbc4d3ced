/*
 * Holds one optional stock-up quantity, set by Init, and returns it for any BOM detail. HasQty
 * stays false until Init runs, so callers must check it before calling GetQty.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor.GenerateProcess
{
    public class DefaultAssemblyDetailAssignInvDataProvide : IAssemblyDetailAssignQtyDataProvide
    {
        private decimal? stockupQty;
        public void Init(decimal stockupQty)
        {
            this.stockupQty = stockupQty;
        }

        public bool HasQty(assembly_bom_detail detail)
        {
            return stockupQty.HasValue;
        }

        public decimal GetQty(assembly_bom_detail detail)
        {
            return stockupQty.Value;
        }
    }
}
