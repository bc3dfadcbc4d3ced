/*
 * Groups a location, a serial number and a LotAttributeEditDTO of lot attributes into one plain
 * record.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Solvetra
{
    public class SerialReceiving
    {
        public string loc { get; set; }
        public string serialNo { get; set; }
        public global::SCM.WMS7.DTO.Query.LotAttributeEditDTO skuLot { get; set; }
    }
}
