/*
 * Carries three strings: an OWNER_ID, a SKU_ID and a SERIAL_STATUS.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class InvSerialApiEditDTO
    {
        public string OWNER_ID { get; set; }
        public string SERIAL_STATUS { get; set; }
        public string SKU_ID { get; set; }
    }
}
