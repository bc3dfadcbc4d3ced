/*
 * Carries a delivery order for a transport request as strings: the order number, the destination
 * address, city, county, province and contact, the domain name and a release type code.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class TMSDeliverGoodsOrderReqeustDTO
    {
        public string C_ORDER_NO { get; set; }
        public string DEST_ADDRESS { get; set; }
        public string DEST_CITY { get; set; }
        public string DEST_CONTACT_NAME { get; set; }
        public string DEST_CONTACT_PHONE { get; set; }
        public string DEST_COUNTY_ID { get; set; }
        public string DEST_PROVINCE { get; set; }
        public string DOMAIN_NAME { get; set; }
        public string ORDER_RELEASE_TYPE_PSC { get; set; }
    }
}
