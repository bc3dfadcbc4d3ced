namespace SCM.WMS7.DTO.Customer
{
    public class InvCompareEditDTO
    {
        public string INVCOUNT_TYPE_SC { get; set; }
        public string INV_COUNT_NO { get; set; }
    }
}
