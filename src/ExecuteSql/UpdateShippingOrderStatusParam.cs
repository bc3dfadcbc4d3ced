namespace SCM.WMS7.Service.ExecuteSql
{
    /// <summary>
    /// 订单状态更改的SQL参数
    /// </summary>
    public class UpdateShippingOrderStatusParam : ExecuteSqlBaseParam
    {
        /// <summary>
        /// 订单ID
        /// </summary>
        public string OrderId { get; set; }
        /// <summary>
        /// 需要更改的订单状态
        /// </summary>
        public int UpdatedStatus { get; set; }
        /// <summary>
        /// 是否更新拣货位的可用和剩余量
        /// </summary>
        public bool UpdateStockup { get; set; }
        /// <summary>
        /// 是否是取消订单更改状态
        /// </summary>
        public bool IsCancel { get; set; }
        /// <summary>
        /// 是否是关闭订单更改状态
        /// </summary>
        public bool IsClosed { get; set; }
    }
}
