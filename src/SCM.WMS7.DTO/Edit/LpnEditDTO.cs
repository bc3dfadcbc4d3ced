/*
 * Holds an LPN header: dimensions, weight, location, quantities, lot keys, user-defined text slots
 * and audit fields.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LpnEditDTO
    {
        /// <summary>
        /// GROSS_WGT, HEIGHT, LENGTH, WIDTH and VOLUME are non-nullable decimals. A request that
        /// omits them binds 0, so "not sent" cannot be told apart from zero.
        /// </summary>
        public decimal GROSS_WGT { get; set; }
        public decimal HEIGHT { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LENGTH { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string LPN_TYPE_SC { get; set; }
        public string LPN_UDF1 { get; set; }
        public string LPN_UDF2 { get; set; }
        public string PALLET_POSITION { get; set; }
        public string PRINT_RECORD { get; set; }
        /// <summary>
        /// STATUS is text here, unlike the int? STATUS on LpnDetailEditDTO.
        /// </summary>
        public string STATUS { get; set; }
        public decimal VOLUME { get; set; }
        public decimal WIDTH { get; set; }
        /// <summary>
        /// ALLOCATED_QTY and PICKED_QTY are nullable while INV_QTY is not. INV_QTY - ALLOCATED_QTY
        /// is null whenever ALLOCATED_QTY is unset; for example, 10 - null gives null.
        /// </summary>
        public decimal? ALLOCATED_QTY { get; set; }
        public string CREATED_BY { get; set; }
        /// <summary>
        /// System.DateTime is written out in full because the file has no using System directive.
        /// </summary>
        public System.DateTime? CREATED_DATE { get; set; }
        public decimal INV_QTY { get; set; }
        public string KEY_LOT { get; set; }
        public string LOT { get; set; }
        public string LPN_LOCATION { get; set; }
        public string LPN_REMARK { get; set; }
        public string LPN_RP_GUID_STATUS { get; set; }
        public string LPN_UDF10 { get; set; }
        public string LPN_UDF3 { get; set; }
        public string LPN_UDF4 { get; set; }
        public string LPN_UDF5 { get; set; }
        public string LPN_UDF6 { get; set; }
        public string LPN_UDF7 { get; set; }
        public string LPN_UDF8 { get; set; }
        public string LPN_UDF9 { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public System.DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
