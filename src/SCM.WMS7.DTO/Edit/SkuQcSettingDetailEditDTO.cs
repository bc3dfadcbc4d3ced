using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A SKU QC category line as SkuQcSettingService fills it from sku_qc_category_detail: it carries that table's columns.</summary>
    public class SkuQcSettingDetailEditDTO
    {
        public string ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PARENT_ID { get; set; }
        public string SKU_ID { get; set; }
        public string CATEGORY_ID { get; set; }
    }
}
