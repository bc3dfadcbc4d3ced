/*
 * Points at a pick line by PickId and LineId, which defaults to 0, with a nullable quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.TBrarito
{
    public class YLPickDetailDTO
    {
        public decimal LineId { get; set; }
        public decimal? Qty { get; set; }
        public string PickId { get; set; }
    }
}
