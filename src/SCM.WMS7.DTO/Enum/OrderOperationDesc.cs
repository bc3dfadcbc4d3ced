using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum
{
    public class OrderOperationDesc
    {
        public static string Allocate { get; set; }
        public static string CancelShipping { get; set; }
        public static string SaveShippingOrder { get; set; }
    }
}
