/*
 * Pairs a container id with a shipping container id, both strings, in one record.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Sony
{
    public class ShippingContainerCartonTypeDTO
    {
        public string CONTAINER_ID { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
    }
}
