/*
 * Bundles an update to a shipping order: its id, the edited header, a receipt_transport record and
 * UDF settings.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingOrderUpdateDTO
    {
        public ShippingOrderEditDTO Order { get; set; }
        public string ShippingOrderId { get; set; }
        public receipt_transport Transport { get; set; }
        public UDFSettingDTO Udf { get; set; }
    }
}
