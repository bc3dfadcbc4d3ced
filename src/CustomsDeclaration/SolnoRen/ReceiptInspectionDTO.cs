/*
 * Defines the row shape for the inspection receipt query in FirstInspectionService. Each row is
 * one receipt with its expected, already inspected and remaining totals.
 */
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using SCM.Contract.ConvertValue.WMS7;
using System;
using System.Runtime.Serialization;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    /// <summary>
    /// The property names must match the columns the SQL template returns, because rows are mapped
    /// by name. REMAINING_CHECK_QTY is the column the optional HAVING clause filters on.
    /// RECEIPT_TYPE_SC carries a ConvertValue attribute for the "ReceiptType" code, which applies
    /// when results pass through ToConvertValue.
    /// </summary>
    public class ReceiptInspectionDTO
    {
        /// <summary>
        /// 入库单号
        /// </summary>
        [DataMember]
        public string RECEIPT_ID { get; set; }
        /// <summary>
        /// 外部订单号
        /// </summary>
        [DataMember]
        public string EXTERNAL_RECEIPT_ID { get; set; }
        /// <summary>
        /// 货主
        /// </summary>
        [DataMember]
        public string OWNER_ID { get; set; }
        /// <summary>
        /// 入库单类型
        /// </summary>
        [DataMember,
             ConvertValue(typeof(IConvertSysCode),"ReceiptType")]
        public string RECEIPT_TYPE_SC { get; set; }
        /// <summary>
        /// 预期到达日期
        /// </summary>
        [DataMember]
        public DateTime? EXPECTED_ARRIVAL_DATE { get; set; }
        /// <summary>
        /// SKU数量
        /// </summary>
        [DataMember]
        public decimal? SKU_COUNT { get; set; }
        /// <summary>
        /// 供应商
        /// </summary>
        [DataMember]
        public string VENDOR_ID { get; set; }
        /// <summary>
        /// 供应商名称
        /// </summary>
        [DataMember]
        public string VENDOR_NAME { get; set; }
        /// <summary>
        /// 创建日期
        /// </summary>
        [DataMember]
        public DateTime? CREATED_DATE { get; set; }

        /// <summary>
        /// 总预期量
        /// </summary>
        [DataMember]
        public decimal? TOTAL_EXPECTED_QTY { get; set; }
        /// <summary>
        /// 已报检量
        /// </summary>
        [DataMember]
        public decimal? TOTAL_CHECK_QTY { get; set; }
        /// <summary>
        /// 剩余报检量
        /// </summary>
        [DataMember]
        public decimal? REMAINING_CHECK_QTY { get; set; }
    }
}
