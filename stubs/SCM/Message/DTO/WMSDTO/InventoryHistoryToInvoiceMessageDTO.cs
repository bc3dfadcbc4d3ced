// Stand-in for another system of the suite (SCM.Message.DTO.WMSDTO), which can't be had: declared from its uses in src/.
namespace SCM.Message.DTO.WMSDTO
{
    public class InventoryHistoryToInvoiceMessageDTO
    {
        public string WH_ID { get; set; }
        public string RECEIVABLE_TYPE_SC { get; set; }
        public string INVENTORY_HISTORY_GUIDS { get; set; }
        public string BILLING_ID { get; set; }
    }
}
