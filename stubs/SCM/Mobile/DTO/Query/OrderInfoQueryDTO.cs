// Stand-in for another system of the suite (SCM.Mobile.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Mobile.DTO.Query
{
    public class OrderInfoQueryDTO
    {
        public string STATUS { get; set; }
        public string STATUS_CODE { get; set; }
    }
}
