/*
 * Carries one package's waybill number, status code and status description, its handlabel id, and
 * the customer and customer contact, all as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PackageInfo
    {
        public string CUSTOMER_CONTACT { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string HANDLABEL_ID { get; set; }
        public string WAYBILL_NO { get; set; }
        public string WAYBILL_STATUS_SC { get; set; }
        public string WAYBILL_STATUS_SC_DESC { get; set; }
    }
}
