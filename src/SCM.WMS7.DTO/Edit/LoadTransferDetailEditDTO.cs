/*
 * Carries one load transfer line as plain properties: destination owner and site, customer,
 * container, SKU and pack, quantity, case total, volume and weight, plus a remark and thirty
 * LTD_UDF text slots. It shares the LOAD_ID name with LoadOrderEditDTO and the LOC_CONVERGE name
 * with LocationConvergeEditDTO, but the class itself enforces neither link.
 */
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A load transfer line: LoadOrderService maps it onto the load_transfer_detail it saves and answers that row as this DTO, so it carries the table's columns.</summary>
    public class LoadTransferDetailEditDTO
    {
        public string GUID { get; set; }
        public string LOAD_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string LTD_REMARK { get; set; }
        /// <summary>
        /// The thirty LTD_UDF slots are listed in text order rather than numeric order; all of
        /// LTD_UDF1 to LTD_UDF30 are present, and all are strings.
        /// </summary>
        public string LTD_UDF1 { get; set; }
        public string LTD_UDF10 { get; set; }
        public string LTD_UDF11 { get; set; }
        public string LTD_UDF12 { get; set; }
        public string LTD_UDF13 { get; set; }
        public string LTD_UDF14 { get; set; }
        public string LTD_UDF15 { get; set; }
        public string LTD_UDF16 { get; set; }
        public string LTD_UDF17 { get; set; }
        public string LTD_UDF18 { get; set; }
        public string LTD_UDF19 { get; set; }
        public string LTD_UDF2 { get; set; }
        public string LTD_UDF20 { get; set; }
        public string LTD_UDF21 { get; set; }
        public string LTD_UDF22 { get; set; }
        public string LTD_UDF23 { get; set; }
        public string LTD_UDF24 { get; set; }
        public string LTD_UDF25 { get; set; }
        public string LTD_UDF26 { get; set; }
        public string LTD_UDF27 { get; set; }
        public string LTD_UDF28 { get; set; }
        public string LTD_UDF29 { get; set; }
        public string LTD_UDF3 { get; set; }
        public string LTD_UDF30 { get; set; }
        public string LTD_UDF4 { get; set; }
        public string LTD_UDF5 { get; set; }
        public string LTD_UDF6 { get; set; }
        public string LTD_UDF7 { get; set; }
        public string LTD_UDF8 { get; set; }
        public string LTD_UDF9 { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string CONTAINER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public decimal LINE_ID { get; set; }
        public string PACK_ID { get; set; }
        /// <summary>
        /// QTY is the only nullable number here. TOTAL_CASE, VOLUME, WEIGHT and LINE_ID read 0 when
        /// unset, so a missing measure cannot be told from a real zero.
        /// </summary>
        public decimal? QTY { get; set; }
        public string SKU_ID { get; set; }
        public decimal TOTAL_CASE { get; set; }
        public string TO_OWNER_ID { get; set; }
        public string TO_SITE_ID { get; set; }
        public decimal VOLUME { get; set; }
        public decimal WEIGHT { get; set; }
        public string WH_ID { get; set; }
    }
}
