/*
 * Holds one SKU line with its name, packing status, a decimal pack quantity and a double review
 * quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReviewSkuEntity
    {
        public decimal PackQty { get; set; }
        public string SkuId { get; set; }
        public string SkuName { get; set; }
        public string packingStatus { get; set; }
        /// <summary>
        /// Double, unlike the decimal PackQty, so comparing the two needs an explicit conversion.
        /// </summary>
        public double reviewQty { get; set; }
    }
}
