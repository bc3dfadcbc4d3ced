namespace SCM.WMS7.DTO.Edit
{
    public class BRINEZOOrderEditDTO
    {
        public string EXTERNAL_ORDER_ID2 { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string brinezoDetails { get; set; }
    }
}
