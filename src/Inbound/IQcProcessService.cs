using System.Collections.Generic;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 质检处理
    /// </summary>
    public interface IQcProcessService: IQcProcessProvider, IHasReceiptRelatedData, IHasWhService
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="receiptId">收货单id</param>
        void Init(string receiptId);

        /// <summary>
        /// 收货单id
        /// </summary>
        string ReceiptId { get; }

        /// <summary>
        /// 创建质检单
        /// </summary>
        /// <returns>质检单id</returns>
        string Create();

        /// <summary>
        /// 创建质检单详情
        /// </summary>
        void CreateDetails();

        /// <summary>
        /// 删除质检单详情
        /// </summary>
        void DeleteDetails();

        /// <summary>
        /// 质检单
        /// </summary>
        qc Order { get; }

        /// <summary>
        /// 检查质检流程是否等于指定值
        /// </summary>
        /// <param name="qcflow"></param>
        /// <returns></returns>
        bool IsFlow(string qcflow);

        /// <summary>
        /// Appled对应退货SO
        /// </summary>
        /// <param name="qcReturnType">退货类型</param>
        /// <param name="orderTypeSC">单据类型</param>
        void CreateReturnShippingOrder(QcReturnType qcReturnType,string orderTypeSC);

        /// <summary>
        /// 处理职能调度质检规则 修改单据状态
        /// </summary>
        void ResetOrderStatus();

        /// <summary>
        /// 删除生成的退货SO
        /// </summary>
        /// <returns>响应消息</returns>
        List<SyncResult> DeleteReturnShippingOrder();

        /// <summary>
        /// 不进行质检详情是否存在判断 用于智能调度
        /// </summary>
        void SetNoCheckDetailIsExist();
    }
}
