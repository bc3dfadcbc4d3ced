namespace SCM.WMS7.DTO.Edit
{
    public class InventoryTransferSerialEditDTO
    {
        public string LINE_ID { get; set; }
        public string TRANSFER_ID { get; set; }
    }
}
