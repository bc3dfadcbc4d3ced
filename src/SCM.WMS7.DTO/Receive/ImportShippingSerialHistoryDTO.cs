/*
 * Holds one imported row of shipping serial history: owner, SKU, SKU property and serial number,
 * all strings.
 */
using SCM.WMS7.DTO.Receive;
namespace SCM.WMS7.DTO.Edit
{
    public class ImportShippingSerialHistoryDTO
    {
        public string OWNER_ID { get; set; }
        public string SERIAL_NO { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
    }
}
