using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuQcSettingDetailEditDTO
    {
        public string ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PARENT_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
