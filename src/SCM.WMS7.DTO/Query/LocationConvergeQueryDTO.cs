/*
 * Describes a converge location: its mode, status and active flag, the load, carrier, customer,
 * owner, route and stop linked to it, a cargo order, and a maximum SKU volume.
 */
namespace SCM.WMS7.DTO.Query
{
    public class LocationConvergeQueryDTO
    {
        public string LOC_CONVERGE { get; set; }
        public decimal CARGO_ORDER { get; set; }
        public string CARRIER_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string LOAD_ID { get; set; }
        public string LOC_CONVERGE_Mode { get; set; }
        /// <summary>
        /// LOC_CONVERGE_STATUS is an int tied by ConvertValue to IConvertSysCode under the key
        /// "LocConvergeStatus", and it reads as 0 if never set.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "LocConvergeStatus")]
        public int LOC_CONVERGE_STATUS { get; set; }
        public string LOC_UDF1 { get; set; }
        public string LOC_UDF2 { get; set; }
        public decimal MAX_SKU_VOLUME { get; set; }
        public string OWNER_ID { get; set; }
        public string ROUTE { get; set; }
        public string STOP { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
