/*
 * Output of the SearchExceedInv step: the inventory rows of the base output plus a count.
 */
namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO
{
    public class WaveSearchExceedInvOutputDTO : WaveSearchInvOutputDTO
    {
        /// <summary>
        /// 超区SKU数量
        /// </summary>
        public int SkuCount { get; set; }
    }
}
