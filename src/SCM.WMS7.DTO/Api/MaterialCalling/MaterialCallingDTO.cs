using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.MaterialCalling
{
    public class MaterialCallingDTO
    {
        public string ExternalId { get; set; }
        public bool IsDeductMaterial { get; set; }
        public string Materials { get; set; }
        public string ProductLineId { get; set; }
    }
}
