using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 结算应付服务接口
    /// </summary>
    public interface IPayableService
    {
        /// <summary>
        /// 结算确认
        /// </summary>
        void Confirm();

        /// <summary>
        /// 根据ID初始化应付信息
        /// </summary>
        /// <param name="id">订单ID</param>
        void Init(string id);

        /// <summary>
        /// 根据应付初始化应付信息
        /// </summary>
        /// <param name="order">应付记录</param>
        void Init(billing_payable order);

        /// <summary>
        /// 设置关联数据
        /// </summary>
        /// <param name="status">应付状态记录集合</param>
        void SetRelatedData(List<billing_invoice_status> status = null);

        /// <summary>
        /// 删除应付
        /// </summary>
        /// <param name="id">订单ID</param>
        void Delete(string id);

        /// <summary>
        /// 根据订单ID与业务类型获取应付费用记录集合
        /// </summary>
        /// <param name="orderId">订单ID</param>
        /// <param name="businessType">业务类型</param>
        /// <returns>应付费用记录集合</returns>
        List<billing_payable> SearchByOrderIdAndBusinessType(string orderId, string businessType);

        /// <summary>
        /// 发送结算消息
        /// </summary>
        /// <param name="ids">应付ID集合</param>
        void SendMessage(List<string> ids);

        /// <summary>
        /// 物流商确认
        /// </summary>
        /// <param name="ids">应付ID集合</param>
        /// <returns>ID处理结果集合</returns>
        List<SyncResult> CarrierConfirm(List<string> ids);

        /// <summary>
        /// 确认
        /// </summary>
        /// <param name="ids">应付ID集合</param>
        /// <returns>ID处理结果集合</returns>
        List<SyncResult> Confirm(List<string> ids);

        /// <summary>
        /// 反确认
        /// </summary>
        /// <param name="ids">应付ID集合</param>
        /// <returns>ID处理结果集合</returns>
        List<SyncResult> ReverseConfirm(List<string> ids);


        #region 查询功能

        /// <summary>
        /// 根据条件查询应付
        /// </summary>
        /// <param name="searchParameters">搜索参数</param>
        /// <returns>应付记录集合</returns>
        List<billing_payable> Search(SearchParameters searchParameters);

        /// <summary>
        /// 根据条件查询应付明细
        /// </summary>
        /// <param name="detailSearch"></param>
        /// <returns></returns>
        List<billing_payable_detail> QuerySearchDetails(QueryModel detailSearch);

        /// <summary>
        /// 根据ID获取应付实体
        /// </summary>
        /// <param name="id">应付ID</param>
        /// <returns>应付记录</returns>
        billing_payable Get(string id);
        #endregion

    }
}
