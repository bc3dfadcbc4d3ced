/*
 * Joins a shipping order's remark and two SO_UDF fields with the ten SKU_UDF fields of an owner's
 * SKU in a warehouse.
 */
namespace SCM.WMS7.DTO.Query
{
    public class SkuUdfQueryDTO
    {
        public string OWNER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_UDF1 { get; set; }
        /// <summary>
        /// Declared in string order, SKU_UDF10 sits after SKU_UDF1; all ten are independent
        /// strings.
        /// </summary>
        public string SKU_UDF10 { get; set; }
        public string SKU_UDF2 { get; set; }
        public string SKU_UDF3 { get; set; }
        public string SKU_UDF4 { get; set; }
        public string SKU_UDF5 { get; set; }
        public string SKU_UDF6 { get; set; }
        public string SKU_UDF7 { get; set; }
        public string SKU_UDF8 { get; set; }
        public string SKU_UDF9 { get; set; }
        public string SO_REMARK { get; set; }
        public string SO_UDF1 { get; set; }
        public string SO_UDF5 { get; set; }
        public string WH_ID { get; set; }
    }
}
