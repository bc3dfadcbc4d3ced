/*
 * Holds shipping order IDs plus two flags choosing close or cancel for them.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common
{
    public class CloseOrCancelShippingOrderDataInfo
    {
        public List<string> ShipingOrderIdList { get; set; }
        public bool IsClose { get; set; }//关闭出入库单
        public bool IsCancel { get; set; }
    }
}
