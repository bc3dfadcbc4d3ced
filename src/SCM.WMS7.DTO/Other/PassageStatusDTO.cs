/*
 * Pairs a passage status string with the date it was reported.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class PassageStatusDTO
    {
        public DateTime REPORTING_DATE { get; set; }
        public string STATUS { get; set; }
    }
}
