/*
 * Outcome of a package review: carton and packing ids, one shipping order or several, SKU and
 * quantity, a result string, review and common-use flags, and per-SKU allocation info.
 */
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.MyException
{
    public class PackageReviewResult
    {
        public string CartonNo { get; set; }
        public bool CommonUse { get; set; }
        public string Packings { get; set; }
        public decimal? Qty { get; set; }
        public string Result { get; set; }
        public bool Reviewed { get; set; }
        public string ShippingOrderId { get; set; }
        public List<string> ShippingOrderIds { get; set; }
        public string ShippingPackingId { get; set; }
        public string SkuId { get; set; }
        public List<AreaSkuAllocateInfo> SkuInfos { get; set; }
    }
}
