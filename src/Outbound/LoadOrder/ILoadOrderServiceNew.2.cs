using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.LoadOrder
{
    /// <summary>
    /// 装货服务接口
    /// </summary>
    public interface ILoadOrderServiceNew: IHasOptions<LoadOrderOptions>
    {
        /// <summary>
        /// 单号处理数据
        /// </summary>
        load_order Order { get; }

        /// <summary>
        /// 单号明细处理数据
        /// </summary>
        List<load_order_detail> ProcessDetails { get; }


        /// <summary>
        /// 初始化处理数据
        /// </summary>
        void Init(string loadId);

        /// <summary>
        /// 追加明细
        /// </summary>
        void AddDetail();

        /// <summary>
        /// 删除明细
        /// </summary>
        void DeleteDetail();

        /// <summary>
        /// 装载完成
        /// </summary>
        void LoadComplete();

        /// <summary>
        /// 取消装载完成
        /// </summary>
        void CancelLoadComplete();
        /// <summary>
        /// Creates a load order from edit data rather than an existing load id. AddDetail,
        /// DeleteDetail, LoadComplete and CancelLoadComplete take no arguments, so they act on
        /// state set through Init or the options.
        /// </summary>
        string Add(LoadOrderEditDTO order);


        /// <summary>
        /// 按明细生产完装货单
        /// </summary>
        void AddDetails(string loadId, List<load_order_detail> details);
    }
}
