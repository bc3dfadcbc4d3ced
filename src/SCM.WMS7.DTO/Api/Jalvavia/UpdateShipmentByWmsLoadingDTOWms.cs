/*
 * Shipment update built from a loading, identified by LOAD_ID and SHIPMENT_ID. It carries driver,
 * equipment, domain and remark text, a few SHIPMENT_UDF and SP_UDF slots, and the deliver_info
 * list. order_info is a single string, not a structured list.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Jalvavia
{
    public class UpdateShipmentByWmsLoadingDTOWms
    {
        public string DOMAIN_NAME { get; set; }
        public string DRIVER_NAME { get; set; }
        public string DRIVER_PHONE { get; set; }
        public string EQUIPMENT_ID { get; set; }
        public string EQUIPMENT_TYPE_ID { get; set; }
        public string LOAD_ID { get; set; }
        public string REMARK { get; set; }
        public string SHIPMENT_ID { get; set; }
        public string SHIPMENT_UDF16 { get; set; }
        public string SHIPMENT_UDF17 { get; set; }
        public string SHIPMENT_UDF18 { get; set; }
        public string SHIPMENT_UDF6 { get; set; }
        public string SP_UDF1 { get; set; }
        /// <summary>
        /// Non-nullable DateTime, so an unset value is DateTime.MinValue rather than null.
        /// </summary>
        public DateTime SP_UDF_D1 { get; set; }
        public List<DeliverInfoByWmsLoadingDTO> deliver_info { get; set; }
        public string order_info { get; set; }
    }
}
