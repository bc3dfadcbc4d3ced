using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A SKU's pallet setting as ContainerSettingsService maps it to and from sku_lpn_setting; the creation and update stamps stay out, as the service sets them and copies the DTO onto the stored row on update.</summary>
    public class SkuLpnSettingNewEditDTO
    {
        public string ID { get; set; }
        public string LPN_CODE { get; set; }
        public string LPN_NAME { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal STANDARD_NUMBER { get; set; }
        public int? TOLERANCE_RATIO { get; set; }
        public string VENDORID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string IS_CREATE_LPN { get; set; }
    }
}
