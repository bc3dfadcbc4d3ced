namespace SCM.WMS7.DTO.Edit
{
    public class InventoryTransferSerialEditDTO
    {
        public decimal? LINE_ID { get; set; }
        public string TRANSFER_ID { get; set; }
    }
}
