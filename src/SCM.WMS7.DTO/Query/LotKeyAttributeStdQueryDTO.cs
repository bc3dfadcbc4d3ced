/*
 * Holds a lot key with its SKU, owner, SKU owner and one user-defined field, and has no behaviour.
 */
namespace SCM.WMS7.DTO.Query
{
    public class LotKeyAttributeStdQueryDTO
    {
        public string KEY_LOT { get; set; }
        public string LKA_UDF1 { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
    }
}
