/*
 * Pairs a customer id with a list of SKU ids.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class DistributeGroupSkuSummaryDTO
    {
        public string CustomerId { get; set; }
        public List<string> SkuIds { get; set; }
    }
}
