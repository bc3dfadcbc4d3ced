/*
 * Carries the weighing flags and a nullable weight, so an absent weight stays null rather than
 * zero.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    public class OutReviewWeightInfoRequestDTO
    {
        public bool IsAdjustWeight { get; set; }
        public bool IsWeight { get; set; }
        public decimal? Weight { get; set; }
    }
}
