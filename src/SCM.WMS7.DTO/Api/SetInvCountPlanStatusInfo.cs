using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SetInvCountPlanStatusInfo
    {
        public string Forward { get; set; }
        public string[] Ids { get; set; }
        public string Status { get; set; }
    }
}
