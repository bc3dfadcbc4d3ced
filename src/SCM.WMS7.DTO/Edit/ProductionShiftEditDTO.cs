using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ProductionShiftEditDTO
    {
        public string ToConvertValue { get; set; }
    }
}
