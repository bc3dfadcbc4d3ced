/*
 * Holds one inventory serial number for import, with its owner, SKU, warehouse, status,
 * SERIAL_FROM and FROM_SERIAL_NO. All are strings, keyed by SERIAL_GUID.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ImportInvSerialDTO
    {
        public string FROM_SERIAL_NO { get; set; }
        public string OWNER_ID { get; set; }
        public string SERIAL_FROM { get; set; }
        public string SERIAL_GUID { get; set; }
        public string SERIAL_NO { get; set; }
        public string SERIAL_STATUS { get; set; }
        public string SKU_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
