// Stand-in for another system of the suite (SCM.Mobile.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Mobile.DTO.Query
{
    public class PackageDetailQueryDTO
    {
        public string PACK_LEVEL { get; set; }
    }
}
