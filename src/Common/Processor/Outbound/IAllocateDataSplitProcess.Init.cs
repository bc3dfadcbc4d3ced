/*
 * Base for splitting allocation data, set up with one shipping_order_detail.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    /// <summary>
    /// 分配数据分隔处理器
    /// </summary>
    public interface IAllocateDataSplitProcess
    {
        void Init(shipping_order_detail detail);
    }
}
