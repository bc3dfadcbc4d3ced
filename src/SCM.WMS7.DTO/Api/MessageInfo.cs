namespace SCM.WMS7.DTO.Api
{
    public class MessageInfo
    {
        public string ControllerName { get; set; }
        public string ID { get; set; }
        public string WH_ID { get; set; }
        public string Messageuisource { get; set; }
        public string UserSession { get; set; }
        public string TransactionID { get; set; }
    }
}
