/*
 * Property bag with no logic, holding a shipping container id, binding type, customer id, a
 * physical-merge flag and container detail rows.
 */
using SCM.WMS7.DTO.Api;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class TBraritoOptions
    {
        public string SHIPPING_CONTAINER_ID { get; set; }

        public string CONTAINER_BINDING_TYPE { get; set; }

        public string CUSTOMER_ID { get; set; }

        public bool IS_PHYSICAL_MERGE { get; set; }
        
        public List<ShippingContainerDetailDTO> ShippingContainerDetailList { get; set; }
    }
}
