using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Options
{
    public class OrderPickAndSowingGridPortDTO
    {
        public string Sowings { get; set; }
    }
}
