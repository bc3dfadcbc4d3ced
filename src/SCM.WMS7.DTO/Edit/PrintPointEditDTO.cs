/*
 * Carries a print point's id and name, both as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PrintPointEditDTO
    {
        public string PRINT_POINT_ID { get; set; }
        public string PRINT_POINT_NAME { get; set; }
    }
}
