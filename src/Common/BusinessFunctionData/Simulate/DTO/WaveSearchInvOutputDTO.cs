/*
 * Output of the SearchInv step: inventory rows for each SKU and location.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO
{
    public class WaveSearchInvOutputDTO
    {
        public List<SkuLocInvDTO> Invs { set; get; }
    }
}
