using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Receivable bills. Init by id or by model sets the bill; Confirm and SetRelatedData take no
    /// bill id, so they act on that bill. SetRelatedData's status list is optional.
    /// </summary>
    public interface IReceivableService
    {

        WebApiResult SaveEditAmountObject(ReceivableParam param, string id);

        void ReCalcBillingChargeId(ReceivableParam param, ReceivableInfo receivableInfo);

        /// <summary>
        /// The overload with a status differs from Delete(string) below, which removes generated
        /// bill details.
        /// </summary>
        void Delete(string id, decimal status);

        /// <summary>
        /// 确认政策计算上下文应收账单
        /// </summary>
        void Confirm();

        /// <summary>
        /// 初始化参数
        /// </summary>
        /// <param name="id">应收账单Id</param>
        void Init(string id);

        /// <summary>
        /// 初始化参数
        /// </summary>
        /// <param name="order">应收账单Model</param>
        new void Init(billing_receivable order);

        /// <summary>
        /// 设置明细状态和账单状态
        /// </summary>
        /// <param name="status">应收账单状态表</param>
        void SetRelatedData(List<billing_invoice_status> status = null);

        /// <summary>
        /// 删除账单生成明细
        /// </summary>
        /// <param name="id">ID</param>
        void Delete(string id);

        /// <summary>
        /// 根据订单号和业务类型查询应收账单
        /// </summary>
        List<billing_receivable> SearchByOrderIdAndBusinessType(string orderId, string businessType);

        /// <summary>
        /// 消息推送
        /// </summary>
        /// <param name="ids">ids</param>
        void SendMessage(List<string> ids);

        /// <summary>
        /// Recalculates charges from the parameter alone and reports a single SyncResult.
        /// </summary>
        SyncResult ReCalcBillingChargeByRPId(ReceivableParam param);
    }
}
