/*
 * Holds one imported SKU LPN setting row: owner, SKU, vendor and LPN code strings, plus
 * STANDARD_NUMBER, a plain decimal that reads 0 when unset.
 */
using SCM.WMS7.DTO.Rule;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SkuLpnSettingImportDto
    {
        public string LPN_CODE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal STANDARD_NUMBER { get; set; }
        public string VENDORID { get; set; }
    }
}
