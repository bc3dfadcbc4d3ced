/*
 * Assembly input: a SKU, the quantity assembled, its serial numbers and extra assembly information
 * entries.
 */
namespace SCM.WMS7.DTO.Api
{
    public class AssemblyOrderAssemblyApiDTO
    {
        public List<AssemblyExtendInfo> AssemblyExtendInfos { get; set; }
        public decimal AssemblyQty { get; set; }
        public List<string> SerialNos { get; set; }
        public string SkuId { get; set; }
    }
}
