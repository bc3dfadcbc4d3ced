namespace SCM.WMS7.DTO.Edit
{
    public class LoadTransferDetailEditDTO
    {
        public string GUID { get; set; }
        public string LOAD_ID { get; set; }
    }
}
