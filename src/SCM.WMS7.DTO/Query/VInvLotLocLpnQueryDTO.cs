namespace SCM.WMS7.DTO.Query
{
    public class VInvLotLocLpnQueryDTO
    {
        public decimal INV_DAYS { get; set; }
    }
}
