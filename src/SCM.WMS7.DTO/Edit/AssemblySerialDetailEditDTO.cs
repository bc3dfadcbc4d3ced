/*
 * Carries one serial number of an assembly order, with its SKU, owner, external lot and
 * LOT_ATTR09, all as plain strings.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class AssemblySerialDetailEditDTO
    {
        public string ASSEMBLY_ID { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string OWNER_ID { get; set; }
        public string SERIAL_NO { get; set; }
        public string SKU_ID { get; set; }
    }
}
