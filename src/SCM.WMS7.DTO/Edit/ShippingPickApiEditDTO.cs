using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingPickApiEditDTO
    {
        public string Extend { get; set; }
        public string PICK_ID { get; set; }
    }
}
