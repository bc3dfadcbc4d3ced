/*
 * Groups an external order identifier with its list of ShipItem lines.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.AlreLia
{
    public class ShipDataToTms
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public List<ShipItem> ITEMS { get; set; }
    }
}
