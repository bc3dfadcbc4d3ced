namespace SCM.WMS7.DTO.Enum.Common
{
    /// <summary>A production order a pick is for: its kind (ASSEMBLY, DISASSEMBLY or VAS) and id.</summary>
    public class ProductionPickOrderData
    {
        public string ORDER_TYPE { get; set; }
        public string PRODUCTION_ID { get; set; }
    }
}
