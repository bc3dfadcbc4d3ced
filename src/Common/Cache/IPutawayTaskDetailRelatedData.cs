/*
 * Register takes a putaway task detail guid, and GetOrder returns a putaway_task_detail row.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IPutawayTaskDetailRelatedData
    {
        string OrderId { get; }

        /// <summary>
        /// 设置指定的订单ID，注意，在Register之前要设置以及设置相关的值数据
        /// </summary>
        void Register(string guId);

        putaway_task_detail GetOrder();
    }
}
