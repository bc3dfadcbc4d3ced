using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.TELTETEC
{
    public class ShippingPickResponseDTO
    {
        public lpn Lpn { get; set; }
        public string ShippingPickDetail { get; set; }
    }
}
