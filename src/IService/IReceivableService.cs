using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Stateful receivable contract. Confirm and SetRelatedData act on the order set by Init.
    /// </summary>
    public interface IReceivableService
    {
        /// <summary>
        /// 修改所有的金额对象
        /// </summary>
        WebApiResult SaveEditAmountObject(ReceivableParam param, string id);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 重新计算应收规则id
        /// </summary>
        /// <param name="param">报表参数</param>
        /// <param name="receivableInfo">应收金额信息</param>
        void ReCalcBillingChargeId(ReceivableParam param, ReceivableInfo receivableInfo);
#endif

        /// <summary>
        /// 删除金额对象
        /// </summary>
        void Delete(string id, decimal status);

        #region 表体操作

        /// <summary>
        /// 确认应收单
        /// </summary>
        void Confirm();

        #endregion 表体操作

        #region  单头操作

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="id"></param>
        void Init(string id);

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="order"></param>
        void Init(billing_receivable order);

        /// <summary>
        /// The status list is optional and defaults to null.
        /// </summary>
        void SetRelatedData(List<billing_invoice_status> status = null);

        /// <summary>
        /// The single-argument Delete overload, separate from Delete with a status value.
        /// </summary>
        void Delete(string id);

        /// <summary>
        /// Finds receivables by the pair of source order id and business type.
        /// </summary>
        List<billing_receivable> SearchByOrderIdAndBusinessType(string orderId, string businessType);
        /// <summary>
        /// Sends messages for the listed receivable ids.
        /// </summary>
        void SendMessage(List<string> ids);

        /// <summary>
        /// 重新计算应收规则id(应收单无序列号添加检查)
        /// </summary>
        SyncResult ReCalcBillingChargeByRPId(ReceivableParam param);
        #endregion

    }
}
