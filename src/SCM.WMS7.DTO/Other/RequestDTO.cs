/*
 * Carries an order request with camelCase property names: cargo description, contact and service
 * lists, express type, payment method, card, language and parcel quantity.
 */
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class RequestDTO
    {
        public string cargoDesc { get; set; }
        public List<ContactInfoListItem> contactInfoList { get; set; }
        public int expressTypeId { get; set; }
        public string language { get; set; }
        public string monthlyCard { get; set; }
        public string orderId { get; set; }
        /// <summary>
        /// Nullable, unlike expressTypeId and payMethod, which read 0 when unset.
        /// </summary>
        public decimal? parcelQty { get; set; }
        public int payMethod { get; set; }
        public List<ServiceListItem> serviceList { get; set; }
    }
}
