/*
 * Ties one serial number to its case and carton number.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Altetix
{
    public class SerialPickedDetailInfo
    {
        public string CARTON_NUMBER { get; set; }
        public string CASE_ID { get; set; }
        public string SERIAL_NO { get; set; }
    }
}
