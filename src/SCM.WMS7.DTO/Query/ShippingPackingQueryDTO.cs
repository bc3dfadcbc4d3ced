using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingPackingQueryDTO
    {
    }
}
