/*
 * Adds order status, order type and owner id strings to the members inherited from WmsApiJobDTO.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Solviria
{
    public class ShippingCompletedProcessRequestDTO : SCM.WMS7.DTO.Edit.WmsApiJobDTO
    {
        public string ORDER_STATUS_SC { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string OWNER_ID { get; set; }
    }
}
