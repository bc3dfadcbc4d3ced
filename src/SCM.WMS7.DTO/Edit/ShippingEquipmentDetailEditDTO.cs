using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingEquipmentDetailEditDTO
    {
        public string DRIVER_NAME { get; set; }
        public string EQIPMENT_STATUS { get; set; }
        public string EQUIPMENT_NO { get; set; }
        public string GUID { get; set; }
        public string ID_CARD { get; set; }
        public decimal LINE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
