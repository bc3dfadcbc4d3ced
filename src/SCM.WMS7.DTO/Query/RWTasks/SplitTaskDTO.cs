/*
 * Names a target LPN and a list of ids whose kind is given by IdType.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public class SplitTaskDTO
    {
        public List<string> IdList { get; set; }
        public string IdType { get; set; }
        public string TargetLpn { get; set; }
    }
}
