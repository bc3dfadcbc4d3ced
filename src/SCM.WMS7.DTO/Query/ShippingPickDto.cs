/*
 * Holds a creation date both as text and as a DateTime, plus a flag and a seconds count; nothing
 * converts between them.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingPickDto
    {
        public string CREATED_DATE { get; set; }
        public DateTime CREATE_DATE { get; set; }
        public bool FLAG { get; set; }
        public string SHIP_LAST_DATE { get; set; }
        public double TotalSeconds { get; set; }
    }
}
