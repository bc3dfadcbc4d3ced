// Stand-in for another system of the suite (SCM.Config.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Config.DTO.Query
{
    public class ItemStandardQueryDTO
    {
        public string ItemGID { get; set; }
        public decimal? GrossWGT { get; set; }
        public decimal? Volume { get; set; }
    }
}
