/*
 * Carries a close reason and free remark text for closing an order.
 */
namespace SCM.WMS7.DTO.Other
{
    public class CloseOrderInfo
    {
        public string CloseReason { get; set; }
        public string CloseRemark { get; set; }
    }
}
