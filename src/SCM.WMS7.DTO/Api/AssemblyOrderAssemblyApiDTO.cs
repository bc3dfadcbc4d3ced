namespace SCM.WMS7.DTO.Api
{
    public class AssemblyOrderAssemblyApiDTO
    {
        public string AssemblyExtendInfos { get; set; }
        public decimal AssemblyQty { get; set; }
        public string SerialNos { get; set; }
        public string SkuId { get; set; }
    }
}
