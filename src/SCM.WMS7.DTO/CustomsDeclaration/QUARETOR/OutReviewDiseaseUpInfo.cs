/*
 * Gives a SKU id with its nullable damaged quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.QUARETOR
{
    public class OutReviewDiseaseUpInfo
    {
        public decimal? DamageQty { get; set; }
        public string SkuId { get; set; }
    }
}
