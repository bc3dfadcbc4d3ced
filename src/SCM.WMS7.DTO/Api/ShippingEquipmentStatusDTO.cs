/*
 * Carries an equipment number, its status text in EQIPMENT_STATUS and UDF settings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingEquipmentStatusDTO
    {
        public string EQUIPMENT_NO { get; set; }
        public string EQIPMENT_STATUS { get; set; }
        public UDFSettingDTO UDF { get; set; }
    }
}
