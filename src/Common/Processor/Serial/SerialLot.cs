namespace SCM.WMS7.Service.Common.Processor.Serial
{
    /// <summary>
    /// 单品追踪暂存表
    /// </summary>
    public class SerialLot
    {
        /// <summary>
        /// 组批信息
        /// </summary>
        public SCM.WMS7.Model.Models.lot_attribute Lot { get; set; }
        /// <summary>
        /// 出库单商品ID
        /// </summary>
        public decimal OrderLineId { get; set; }
        /// <summary>
        /// 唯一流水号
        /// </summary>
        public string ReferenceId { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public int SerialQty { get; set; }
    }
    /// <summary>
    /// 记录wms_outbound_serial_detail的标识使用
    /// </summary>
    public class OutboundSerialDetail
    {
        /// <summary>
        /// 出库单ID
        /// </summary>
        public string SHIPPING_ORDER_ID { get; set; }
        /// <summary>
        /// 箱号
        /// </summary>
        public string CARTON_NO { get; set; }
        /// <summary>
        /// 出库单商品ID
        /// </summary>
        public decimal? ORDER_LINE_ID { get; set; }
        /// <summary>
        /// 序列号
        /// </summary>
        public string SERIAL_NO { get; set; }
        /// <summary>
        /// 库存对象
        /// </summary>
        public SCM.WMS7.Model.Models.inv_serial INV { get; set; }
        /// <summary>
        /// 拣货对象
        /// </summary>
        public SCM.WMS7.Model.Models.shipping_pick_detail PickInfo
        {
            // Auto-property with no initializer, so PickInfo stays null until a caller assigns it.
            // Neither this class nor SerialLot checks or links its fields, so any code reading a
            // detail must handle a missing pick record itself. Like the rest of this detail's
            // fields, it is only what the caller stored.
            get; set;
        }
        /// <summary>
        /// 用来串联数据使用
        /// </summary>
        public string REFERENCE_GUID { get; set; }
        /// <summary>
        /// UDF
        /// </summary>
        public SCM.WMS7.DTO.Api.UDFSettingDTO UDF { get; set; }
        /// <summary>
        /// 箱对应的产品数量，非拆分组批使用的
        /// </summary>
        public decimal PACK_QTY { get; set; }
    }
}
