using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Zalteza
{
    /// <summary>
    /// One shipment of the TMS transport reply: the waybill (TMS_SHIPMENT_ID) and the transport
    /// columns copied onto its shipping_transport / receipt_transport rows.
    /// </summary>
    public class UpdateTransportOrderExtDTO
    {
        public string TMS_SHIPMENT_ID { get; set; }
        public string VEHICLE_NUMBER { get; set; }
        public string TRAILER_NUMBER { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
        public string TRANSPORT_MODE_GID { get; set; }
        public string SRC_PORT { get; set; }
        public string DEST_PORT { get; set; }
    }
}
