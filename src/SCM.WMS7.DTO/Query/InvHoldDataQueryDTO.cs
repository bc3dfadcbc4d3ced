namespace SCM.WMS7.DTO.Query
{
    public class InvHoldDataQueryDTO
    {
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal? HOLD_QTY { get; set; }
    }
}
