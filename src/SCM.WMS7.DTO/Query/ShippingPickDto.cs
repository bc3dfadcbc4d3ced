using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingPickDto
    {
        public DateTime? CREATED_DATE { get; set; }
        public DateTime? CREATE_DATE { get; set; }
        public bool FLAG { get; set; }
        public string SHIP_LAST_DATE { get; set; }
        public string TotalSeconds { get; set; }
    }
}
