/*
 * Carries shipping equipment details: driver name, equipment number, a second external order ID,
 * and user-defined text fields from equipment and order detail.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class TkShippingEquipmentDetailQueryDTO
    {
        public string DRIVER_NAME { get; set; }
        public string EXTERNAL_ORDER_ID2 { get; set; }
        public string EQUIPMENT_NO { get; set; }
        public string SHIPPING_EQUIPMENT_UDF1 { get; set; }
        public string SHIPPING_EQUIPMENT_UDF2 { get; set; }
        public string SOD_UDF13 { get; set; }
    }
}
