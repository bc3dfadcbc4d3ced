/*
 * Describes one item line: SKU, a required NUM and an optional SKU_QTY.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.AlreLia
{
    public class ShipItem
    {
        public decimal NUM { get; set; }
        public string SKU_ID { get; set; }
        public decimal? SKU_QTY { get; set; }
    }
}
