/*
 * Carries a pick's PICK_ID and ten PICK_UDF strings, declared in the order 1, 10, 2–9. All of them
 * stay null until set, so a slot that was not sent reads as null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingPickApiEditDTO
    {
        public string PICK_ID { get; set; }
        public string PICK_UDF1 { get; set; }
        public string PICK_UDF10 { get; set; }
        public string PICK_UDF2 { get; set; }
        public string PICK_UDF3 { get; set; }
        public string PICK_UDF4 { get; set; }
        public string PICK_UDF5 { get; set; }
        public string PICK_UDF6 { get; set; }
        public string PICK_UDF7 { get; set; }
        public string PICK_UDF8 { get; set; }
        public string PICK_UDF9 { get; set; }
    }
}
