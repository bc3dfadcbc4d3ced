namespace SCM.WMS7.DTO.Query
{
    public class InvTransferQueryDTO
    {
        public string TRANSFER_ID { get; set; }
    }
}
