namespace SCM.WMS7.DTO.Edit
{
    public class InvArrangeEditDTO
    {
        public string ARRANGE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
