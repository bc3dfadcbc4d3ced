namespace SCM.WMS7.DTO.Exceptions
{
    public class LocSkuValid
    {
        public string InvKeyLots { get; set; }
        public decimal? InvQty { get; set; }
        public bool IsGenerateVirualInv { get; set; }
        public string KeyLots { get; set; }
    }
}
