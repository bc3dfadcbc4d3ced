/*
 * Gathers what a review step works with for one shipping order: carrier, carton, packing id and
 * SKU, plus reviewed quantities per pick detail and per-SKU allocation and review info.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.MyException;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class OrderReviewInfo
    {
        public string CarrierNo { get; set; }
        public string CartonNo { get; set; }
        /// <summary>
        /// ReviewData is keyed by shipping_pick_detail objects, so lookups rely on that type's
        /// equality; unless it overrides Equals, a key matches only the same instance.
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> ReviewData { get; set; }
        public string ShippingOrderId { get; set; }
        public string ShippingPackingId { get; set; }
        public string SkuId { get; set; }
        public List<AreaSkuAllocateInfo> SkuInfos { get; set; }
        public List<ReviewSkuInfo> Skus { get; set; }
    }
}
