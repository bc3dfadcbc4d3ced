/*
 * Holds six strings for one surcharge: its ids, name, type and status code. Nothing checks them.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SurchargeEditDTO
    {
        public string OWNER_ID { get; set; }
        public string RENT_ID { get; set; }
        public string SURCHARGE_ID { get; set; }
        public string SURCHARGE_NAME { get; set; }
        public string SURCHARGE_STATUS_SC { get; set; }
        public string SURCHARGE_TYPE { get; set; }
    }
}
