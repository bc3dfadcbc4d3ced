/*
 * Available quantity of one SKU at one location, together with that location's usage.
 */
namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO
{
    public class SkuLocInvDTO
    {
        public string SkuId { set; get; }
        public string LocId { set; get; }
        public string LocUsage { set; get; }
        public decimal AvailableQty { set; get; }
    }
}
