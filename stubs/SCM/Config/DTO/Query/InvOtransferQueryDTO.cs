// Stand-in for another system of the suite (SCM.Config.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Config.DTO.Query
{
    public class InvOtransferQueryDTO
    {
        public string OTRANSFER_STATUS_SC { get; set; }
        public string OTRANSFER_STATUS_CODE { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
    }
}
