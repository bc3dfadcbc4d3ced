using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.PO
{
    /// <summary>A SKU's pack as BaseInfoService.StockupScan sets it by hand from sku (SKU_ID, PACK_ID) and serialises it (not filled from sku_pack).</summary>
    public class SKU_PACK
    {
        public string PACK_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
