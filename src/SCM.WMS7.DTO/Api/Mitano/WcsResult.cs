/*
 * Result with a state code string and an error message string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Mitano
{
    public class WcsResult
    {
        public string errMsg { get; set; }
        public string stateCode { get; set; }
    }
}
