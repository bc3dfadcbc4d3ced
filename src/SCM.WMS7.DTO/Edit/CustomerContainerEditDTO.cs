/*
 * Carries a customer's container definition: system code, description, owning customer, remark,
 * five user-defined fields, limits and update audit fields.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class CustomerContainerEditDTO
    {
        public string CONTAINER_DESCRIPTION { get; set; }
        public string CONTAINER_SYS_CODE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string REMARK { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
        public string UDF3 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public string UPDATED_BY { get; set; }
        /// <summary>
        /// Volume and weight limits are non-nullable, so omitting them gives 0, while
        /// SKU_COUNT_LIMIT stays null.
        /// </summary>
        public decimal VOLUME_LIMIT { get; set; }
        public decimal WEIGHT_LIMIT { get; set; }
        public int ID { get; set; }
        public int? SKU_COUNT_LIMIT { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
