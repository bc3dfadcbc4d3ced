/*
 * Carries an external order id with its INCO_TERMS_SC and transport mode id, all as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ShippingTransportImportDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string INCO_TERMS_SC { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
    }
}
