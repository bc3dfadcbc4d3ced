using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingContainerDetailOperationDTO
    {
        public string ShppingContainerDTO { get; set; }
        public decimal? LINE_ID { get; set; }
    }
}
