// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Query
{
    public class ItemQueryDTO
    {
        public decimal Volume { get; set; }
        public decimal GrossWGT { get; set; }
        public string DomainName { get; set; }
        public string ItemID { get; set; }
        public string ItemName { get; set; }
    }
}
