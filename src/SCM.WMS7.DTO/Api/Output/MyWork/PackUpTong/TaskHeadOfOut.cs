/*
 * Bundles text flags and identifiers with a MyWorkApi_Result held in tasks. It holds data only,
 * and tasks stays null until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Output.MyWork.PackUpTong
{
    public class TaskHeadOfOut
    {
        public string pickComplete { get; set; }
        public string pickTaskId { get; set; }
        public string skipNextLocInfo { get; set; }
        public string skipSetting { get; set; }
        public MyWorkApi_Result tasks { get; set; }
        public string voice { get; set; }
    }
}
