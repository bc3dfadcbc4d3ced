/*
 * Carries serial-number receiving for one receipt and SKU: affected line IDs, serial numbers and
 * serial GUIDs as separate lists, and the received quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Altetix
{
    public class SerialNoReceivingDataDTO
    {
        public List<decimal> LINE_IDS { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIVED_QTY { get; set; }
        public List<string> SERIAL_GUIDS { get; set; }
        public List<string> SERIAL_NOS { get; set; }
        public string SKU_ID { get; set; }
    }
}
