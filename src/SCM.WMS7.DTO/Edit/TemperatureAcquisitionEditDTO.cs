using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TemperatureAcquisitionEditDTO
    {
        public string ID { get; set; }
    }
}
