using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuBarcodeEditDTO
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public List<SkuBarcodeListEditDTO> SkuBarcodeList { get; set; }
    }
}
