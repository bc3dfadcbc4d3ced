/*
 * Holds a single switch, distribute by SKU, which is false unless set.
 */
namespace SCM.WMS7.DTO.Api
{
    public class DistributeReceivingOptions
    {
        public bool IsDistributeBySku { get; set; }
    }
}
