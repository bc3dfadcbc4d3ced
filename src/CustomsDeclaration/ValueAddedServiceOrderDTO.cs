using System;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 加工网页部分数据找pda送回wms
    /// </summary>
    public class ValueAddedServiceOrderDTO
    {
        /// <summary>
        /// 加工单ID
        /// </summary>
        public string VAS_ORDER_ID { get; set; }

        /// <summary>
        /// 加工货主
        /// </summary>
        public string SKU_OWNER_ID { get; set; }

        /// <summary>
        /// 生产线
        /// </summary>
        public string PRODUCTION_LINE { get; set; }

        /// <summary>
        /// 加工库位
        /// </summary>
        public string VAS_LOC { get; set; }

        /// <summary>
        /// 加工序列号货主
        /// </summary>
        public string OWNER_ID { get; set; }

        /// <summary>
        /// NFC序列号
        /// </summary>
        public string SERIAL_NO { get; set; }

        /// <summary>
        /// 加工日期
        /// </summary>
        public DateTime? VAS_DATE { get; set; }

        /// <summary>
        /// 加工SKU
        /// </summary>
        public string SKU_ID { get; set; }

        /// <summary>
        /// 加工SKU名称
        /// </summary>
        public string SKU_NAME { get; set; }

        /// <summary>
        /// 加工返工时间
        /// </summary>
        public DateTime? REWORK_TIME { get; set; }

        /// <summary>
        /// 单据创建时间
        /// </summary>
        public DateTime? CREATED_DATE { get; set; }
    }
}
