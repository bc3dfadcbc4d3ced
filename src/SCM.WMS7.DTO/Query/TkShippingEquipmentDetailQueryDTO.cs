using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class TkShippingEquipmentDetailQueryDTO
    {
        public string DRIVER_NAME { get; set; }
        public string EXTERNAL_ORDER_ID2 { get; set; }
    }
}
