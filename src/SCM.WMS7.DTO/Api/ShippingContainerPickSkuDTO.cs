/*
 * Describes a SKU pick into a shipping container: the SKU and its owners, the quantity, source and
 * target LPN, pack level and the pick ids involved.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingContainerPickSkuDTO
    {
        /// <summary>
        /// CapsLackNum is held as a string, not as a number type.
        /// </summary>
        public string CapsLackNum { get; set; }
        public bool IsPLU { get; set; }
        public bool IsPLUSku { get; set; }
        public string LPN { get; set; }
        public string OwnerID { get; set; }
        public string PackLevel { get; set; }
        public List<string> PickIds { get; set; }
        public decimal Qty { get; set; }
        public string SkuId { get; set; }
        public string SkuOwnerID { get; set; }
        public string ToLPN { get; set; }
    }
}
