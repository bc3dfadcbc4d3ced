/*
 * Reports one SKU match: customer, external and internal SKU identifiers, and the match status as
 * text.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.BRINEZO
{
    public class MaterialMatchResultDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string EXTERNAL_SKU_ID { get; set; }
        public string INTERNAL_SKU_ID { get; set; }
        public string MATCH_STATUS { get; set; }
    }
}
