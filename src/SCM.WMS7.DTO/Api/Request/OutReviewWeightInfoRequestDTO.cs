using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    public class OutReviewWeightInfoRequestDTO
    {
        public bool IsAdjustWeight { get; set; }
        public decimal? IsWeight { get; set; }
        public decimal? Weight { get; set; }
    }
}
