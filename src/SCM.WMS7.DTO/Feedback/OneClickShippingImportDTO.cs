/*
 * Carries an external order id, an LPN id and a pack barcode for one-click shipping import.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Feedback
{
    public class OneClickShippingImportDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string LPN_ID { get; set; }
        public string PACK_BARCODE { get; set; }
    }
}
