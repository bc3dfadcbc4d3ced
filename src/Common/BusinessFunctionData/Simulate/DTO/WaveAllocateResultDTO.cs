/*
 * Result of an allocation step. Allocate and ExceedAllocate both read back this type. It holds the
 * SKU count, the order, allocated and unallocated totals, and one detail for each SKU.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO
{
    /// <summary>
    /// For each SKU, AllocatedQty and TotalAllocatedQty are kept as separate figures next to the
    /// order and unallocated quantities.
    /// </summary>
    public class WaveAllocateResultDetailDTO
    {
        public string SkuId { set; get; }
        public decimal OrderQty { set; get; }
        public decimal AllocatedQty { set; get; }
        public decimal TotalAllocatedQty { set; get; }
        public decimal UnallocatedQty { set; get; }
    }

    public class WaveAllocateResultDTO
    {
        public int SkuCount { get; set; }
        public decimal OrderQty { get; set; }
        public decimal AllocatedQty { get; set; }
        public decimal UnallocatedQty { get; set; }
        public List<WaveAllocateResultDetailDTO> Details { get; set; }
    }
}
