/*
 * Holds an optional quantity set by Init. HasQty is false until Init has run, and GetQty throws
 * InvalidOperationException if called before then.
 */
using SCM.WMS7.DTO.ConvertValue;

namespace SCM.WMS7.Service.Common.Processor.AssignQtyDataProvide
{
    public class DefaultAssignQtyDataProvide : IAssignQtyDataProvide
    {
        public void Init(decimal qty)
        {
            this.qty = qty;
        }

        public bool HasQty
        {
            get { return this.qty.HasValue; }
        }

        private decimal? qty;
        public decimal GetQty()
        {
            return qty.Value;
        }
    }
}
