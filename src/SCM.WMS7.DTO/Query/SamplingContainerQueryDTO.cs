/*
 * A sampling container header: the shipping container and customer it relates to, binding type,
 * flags, totals, status and audit stamps.
 */
namespace SCM.WMS7.DTO.Query
{
    public class SamplingContainerQueryDTO
    {
        public string CONTAINER_BINDING_TYPE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string IS_SAMPLING_TASK { get; set; }
        public string IS_VALUABLE { get; set; }
        public string SAMPCONTAINER_UDF1 { get; set; }
        public string SAMPLING_CONTAINER_ID { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        /// <summary>
        /// STATUS is a non-nullable int that reads 0 when unset. This attribute ties it to the
        /// IConvertSysCode contract with the key SamplingContainerStatus, and it is the only
        /// property here so marked.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "SamplingContainerStatus")]
        public int STATUS { get; set; }
        /// <summary>
        /// TOTAL_QTY and TOTAL_SAMPLING_QTY are nullable, so null differs from 0.
        /// </summary>
        public decimal? TOTAL_QTY { get; set; }
        public decimal? TOTAL_SAMPLING_QTY { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
