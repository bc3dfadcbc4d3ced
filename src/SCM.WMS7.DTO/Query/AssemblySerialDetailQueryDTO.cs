/*
 * One serial number recorded against an assembly line and pick: the serial, SKU and owner, a suit
 * code, nullable pack quantity, an integer SERIAL_STATUS that reads 0 when unset, and a GUID
 * field.
 */
namespace SCM.WMS7.DTO.Query
{
    public class AssemblySerialDetailQueryDTO
    {
        public string ASSEMBLY_ID { get; set; }
        public decimal ASSEMBLY_LINE_ID { get; set; }
        public string ASSEMBLY_PICK_ID { get; set; }
        public string GUID { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SERIAL_NO { get; set; }
        public int SERIAL_STATUS { get; set; }
        public string SKU_ID { get; set; }
        public string SUIT_CODE { get; set; }
    }
}
