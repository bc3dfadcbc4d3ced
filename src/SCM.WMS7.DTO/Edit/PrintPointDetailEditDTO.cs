/*
 * Carries one printer assignment for a print point: printer name, carrier, print function, print
 * type code and an IS_ACTIVE string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PrintPointDetailEditDTO
    {
        public string PRINTER_NAME { get; set; }
        public string CARRIER_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string PRINT_FUNCTION { get; set; }
        public string PRINT_POINT_ID { get; set; }
        public string PRINT_TYPE_SC { get; set; }
    }
}
