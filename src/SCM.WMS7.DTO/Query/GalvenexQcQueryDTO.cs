/*
 * Carries one quality-check row. It holds the SKU with its size and unit, the factory and vendor,
 * produce and expiry dates, the checked quantity, lot attribute 02 and six owner user fields.
 */
using System;
namespace SCM.WMS7.DTO.Query
{
    public class GalvenexQcQueryDTO
    {
        public DateTime? CREATE_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string FACTORY_ID { get; set; }
        public string FACTORY_NAME { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string OWNER_UDF1 { get; set; }
        public string OWNER_UDF2 { get; set; }
        public string OWNER_UDF3 { get; set; }
        public string OWNER_UDF4 { get; set; }
        public string OWNER_UDF5 { get; set; }
        public string OWNER_UDF6 { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        /// <summary>
        /// QC_QTY and LINE_ID are nullable decimals, so a row may arrive without either.
        /// </summary>
        public decimal? QC_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_SIZE { get; set; }
        public string UOM_ID { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
