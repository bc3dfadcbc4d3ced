/*
 * Carries one marketing SKU with its name and an optional order quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Beldebex
{
    public class MarketingSkuEditDTO
    {
        public string MARKETING_SKU_ID { get; set; }
        public string MARKETING_SKU_NAME { get; set; }
        public decimal? ORDER_QTY { get; set; }
    }
}
