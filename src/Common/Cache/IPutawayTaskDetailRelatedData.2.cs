/*
 * Register takes a guid and GetOrder returns one putaway task detail row; OrderId is a read-only
 * string property.
 */
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IPutawayTaskDetailRelatedData
    {
        //orderId
        string OrderId { get; }

        /// <summary>
        /// 注册单据
        /// </summary>
        void Register(string guId);

        /// <summary>
        /// 获取单据
        /// </summary>
        putaway_task_detail GetOrder();
    }
}
