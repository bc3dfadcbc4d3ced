/*
 * Describes a substitute group for an owner: up to ten SKU IDs with names and a replace modulus
 * each, plus the group code, description and an active flag.
 */
namespace SCM.WMS7.DTO.Query
{
    public class SkuReplaceQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// Slots run 1 to 10 but are declared in string order (1, 10, 2, ...); slot n pairs SKU_IDn
        /// with REPLACE_MODULUSn and its name field.
        /// </summary>
        public string SKU_ID1 { get; set; }
        public string SKU_ID10 { get; set; }
        public string SKU_ID2 { get; set; }
        public string SKU_ID3 { get; set; }
        public string SKU_ID4 { get; set; }
        public string SKU_ID5 { get; set; }
        public string SKU_ID6 { get; set; }
        public string SKU_ID7 { get; set; }
        public string SKU_ID8 { get; set; }
        public string SKU_ID9 { get; set; }
        public string SKU_NAME1 { get; set; }
        public string SUBSTITUTE_CODE_GROUP { get; set; }
        public string GROUP_DESCRIBE { get; set; }
        /// <summary>
        /// Moduli are non-nullable ints, so an empty slot still reports 0 and cannot be told from a
        /// modulus set to 0.
        /// </summary>
        public int REPLACE_MODULUS1 { get; set; }
        public int REPLACE_MODULUS10 { get; set; }
        public int REPLACE_MODULUS2 { get; set; }
        public int REPLACE_MODULUS3 { get; set; }
        public int REPLACE_MODULUS4 { get; set; }
        public int REPLACE_MODULUS5 { get; set; }
        public int REPLACE_MODULUS6 { get; set; }
        public int REPLACE_MODULUS7 { get; set; }
        public int REPLACE_MODULUS8 { get; set; }
        public int REPLACE_MODULUS9 { get; set; }
        public string SKU_NAME10 { get; set; }
        public string SKU_NAME3 { get; set; }
        public string SKU_NAME4 { get; set; }
        public string SKU_NAME5 { get; set; }
        public string SKU_NAME6 { get; set; }
        public string SKU_NAME7 { get; set; }
        public string SKU_NAME8 { get; set; }
        public string SKU_NAME9 { get; set; }
        /// <summary>
        /// Slot 2's name is SKU_NAME_2 with an underscore, so code building names as SKU_NAME plus
        /// the number misses it.
        /// </summary>
        public string SKU_NAME_2 { get; set; }
    }
}
