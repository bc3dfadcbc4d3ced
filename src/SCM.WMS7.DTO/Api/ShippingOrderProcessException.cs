using System;

namespace SCM.WMS7.DTO.Api
{
    public class ShippingOrderProcessException : global::System.Exception
    {
    }
}
