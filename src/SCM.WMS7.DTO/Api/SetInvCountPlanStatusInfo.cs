/*
 * Sets one status code on several count plans, with a Forward flag.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SetInvCountPlanStatusInfo
    {
        public bool Forward { get; set; }
        public string[] Ids { get; set; }
        public int Status { get; set; }
    }
}
