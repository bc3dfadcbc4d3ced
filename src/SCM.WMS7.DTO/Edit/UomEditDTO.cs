using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class UomEditDTO
    {
        public string UOM_ID { get; set; }
    }
}
