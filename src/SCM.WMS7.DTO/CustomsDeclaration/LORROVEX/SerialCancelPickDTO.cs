/*
 * Identifies one serial entry by its SERIAL_GUID and SERIAL_NO strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.LORROVEX
{
    public class SerialCancelPickDTO
    {
        public string SERIAL_GUID { get; set; }
        public string SERIAL_NO { get; set; }
    }
}
