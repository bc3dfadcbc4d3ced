// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Query
{
    public class ItemAllQueryDTO
    {
        public string ItemUdf2 { get; set; }
        public string ItemID { get; set; }
        public decimal LENGTH { get; set; }
        public decimal Width { get; set; }
        public decimal Height { get; set; }
        public decimal GrossWGT { get; set; }
    }
}
