/*
 * Holds one shipping container as a whole: its customer, type, status, convergence location and
 * case counts, an optional list of ShippingContainerDetailQueryDTO lines, and every stored column
 * of the container row, from dimensions and weights to task, load and audit fields. Nothing in the
 * class links each detail's SHIPPING_CONTAINER_ID to the header's; they are separate values.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingContainerQueryDTO
    {
        public string CONTAINER_BINDING_TYPE { get; set; }
        public string CUSTOMER_ID { get; set; }
        /// <summary>
        /// Details is null until assigned, so code that walks it must check for null first.
        /// </summary>
        public List<ShippingContainerDetailQueryDTO> Details { get; set; }
        /// <summary>
        /// The mixed and whole case counts are nullable ints, while TOTAL_CASE_QTY and
        /// TOTAL_PICKED_CASE_QTY are nullable decimals.
        /// </summary>
        public int? MIXED_CASE_QTY { get; set; }
        public string SCONTAINER_UDF1 { get; set; }
        public string SCONTAINER_UDF2 { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        /// <summary>
        /// The framework's ConvertValue attribute ties STATUS to IConvertSysCode under the key
        /// ShippingContainerStatus; STATUS itself stays a nullable int, and STATUS_DESC is a
        /// separate string the attribute is not declared on.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "ShippingContainerStatus")]
        public int? STATUS { get; set; }
        public string STATUS_DESC { get; set; }
        public decimal? TOTAL_QTY { get; set; }
        public int? WHOLE_CASE_QTY { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string SHIPPING_CONTAINER_TYPE { get; set; }
        /// <summary>
        /// SHIPPING_CONTAINER_TYPE_DESC, like STATUS_DESC and CUSTOMER_NAME, sits beside its code
        /// as a separate string.
        /// </summary>
        public string SHIPPING_CONTAINER_TYPE_DESC { get; set; }
        public decimal? TOTAL_PICKED_CASE_QTY { get; set; }
        public string CUSTOMER_NAME { get; set; }

        // The columns of shipping_container that the DTO lacked (it is mapped onto the row or filled from it).
        public decimal ACTUAL_QTY { get; set; }
        public decimal? CONTAINER_CBM { get; set; }
        public string CONTAINER_CREATION_MODE { get; set; }
        public string CONTAINER_FLAG { get; set; }
        public string CONTAINER_FLG3 { get; set; }
        /// <summary>
        /// The CONTAINER_ dimension and weight fields are separate properties from LENGTH, WIDTH,
        /// HEIGHT and WEIGHT, and nothing here keeps them equal.
        /// </summary>
        public decimal? CONTAINER_HEIGTH { get; set; }
        public decimal? CONTAINER_LENGHT { get; set; }
        public decimal? CONTAINER_WGT { get; set; }
        public decimal? CONTAINER_WIDTH { get; set; }
        public string CONVERGE_BY { get; set; }
        public DateTime? CONVERGE_DATE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public decimal? HEIGHT { get; set; }
        public string IS_EDI_SYNC { get; set; }
        public string IS_EDI_SYNC_FLAG { get; set; }
        public string IS_ORDER_LOAD { get; set; }
        public decimal? LENGTH { get; set; }
        public string LOAD_ID { get; set; }
        /// <summary>
        /// LOC_CONVERGE_STATUS is a nullable decimal, not an int like STATUS.
        /// </summary>
        public decimal? LOC_CONVERGE_STATUS { get; set; }
        public string LOC_CONVERGE_TASK_ID { get; set; }
        public string LPN_NO { get; set; }
        public string PACK_ID { get; set; }
        public string PICK_AREA { get; set; }
        public string PICK_MODE { get; set; }
        public string SAMPLING_CONTAINER_ID { get; set; }
        public string SCONTAINER_CODE { get; set; }
        public string SCONTAINER_REMARK { get; set; }
        /// <summary>
        /// Only the UDF suffixes declared here exist, so SCONTAINER_UDF11, for example, has no
        /// property.
        /// </summary>
        public string SCONTAINER_UDF10 { get; set; }
        public string SCONTAINER_UDF13 { get; set; }
        public string SCONTAINER_UDF16 { get; set; }
        public string SCONTAINER_UDF17 { get; set; }
        public string SCONTAINER_UDF18 { get; set; }
        public string SCONTAINER_UDF19 { get; set; }
        public string SCONTAINER_UDF20 { get; set; }
        public string SCONTAINER_UDF3 { get; set; }
        public string SCONTAINER_UDF4 { get; set; }
        public string SCONTAINER_UDF5 { get; set; }
        public string SCONTAINER_UDF6 { get; set; }
        public string SCONTAINER_UDF7 { get; set; }
        public string SCONTAINER_UDF8 { get; set; }
        public string SCONTAINER_UDF9 { get; set; }
        /// <summary>
        /// SHIPPING_ORDER_ID and SKU_ID here are single header values, separate from those on each
        /// detail line.
        /// </summary>
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SORTING_PORT { get; set; }
        public string TASK_ID { get; set; }
        public decimal? TOTAL_CASE_QTY { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string TRANSACTION_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        /// <summary>
        /// VOLUME and WEIGHT, like ACTUAL_QTY, are non-nullable decimals, so they cannot carry null
        /// and read 0 when unset, unlike the nullable LENGTH, WIDTH, HEIGHT, CONTAINER_ fields and
        /// totals.
        /// </summary>
        public decimal VOLUME { get; set; }
        public string WAVE_TASK_ID { get; set; }
        public decimal WEIGHT { get; set; }
        public string WH_ID { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
