/*
 * Error message for one SKU in the TrigerReplenishment step.
 */
namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO
{
    public class TrigerReplenishmentPartErrorDTO
    {
        public string SkuId { get; set; }
        public string ErrorMsg { set; get; }
    }
}
