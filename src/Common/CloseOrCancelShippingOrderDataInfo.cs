using System.Collections.Generic;

namespace SCM.WMS7.Service.Common
{
    public class CloseOrCancelShippingOrderDataInfo
    {
        /// <summary>
        /// 指定的发货单ID列表
        /// 为空时忽略该条件
        /// </summary>
        public List<string> ShipingOrderIdList { get; set; }

        /// <summary>
        /// 关闭处理
        /// </summary>
        public bool IsClose { get; set; }

        /// <summary>
        /// 取消处理
        /// </summary>
        public bool IsCancel { get; set; }
    }
}
