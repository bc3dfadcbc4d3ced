namespace SCM.WMS7.Service.Setting.AllocateRule
{
    public class AllocateInvProcessor
    {
        public decimal? RecalcInvAvailableQty { get; set; }
        public decimal? SurplusQty { get; set; }
    }
}
