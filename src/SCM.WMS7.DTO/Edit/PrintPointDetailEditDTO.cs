using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PrintPointDetailEditDTO
    {
        public string PRINTER_NAME { get; set; }
    }
}
