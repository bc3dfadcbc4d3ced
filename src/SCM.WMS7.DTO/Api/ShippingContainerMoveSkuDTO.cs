/*
 * Describes a SKU quantity move for a shipping container; IsPLUSku is a nullable bool that can
 * stay unset, while IsPLU and IsAll default to false.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingContainerMoveSkuDTO
    {
        public bool IsAll { get; set; }
        public bool IsPLU { get; set; }
        public bool? IsPLUSku { get; set; }
        public string OwnerID { get; set; }
        public decimal Qty { get; set; }
        public string SkuId { get; set; }
        public string SkuOwnerID { get; set; }
    }
}
