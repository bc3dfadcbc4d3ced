// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
// One item's standard weight and volume as the configuration service's item-standard sync takes it.
namespace SCM.Configration.DTO.Query
{
    public class ItemStandardQueryDTO
    {
        public string ItemGID { get; set; }
        public decimal? GrossWGT { get; set; }
        public decimal? Volume { get; set; }
    }
}
