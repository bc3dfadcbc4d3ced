using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Receivable statement batches: payment and refund callbacks, lifecycle, queries and UDF
    /// updates. Create is overloaded three ways. The two forms taking a header DTO start a payment
    /// and return a string, and the form taking only detail DTOs creates a batch and returns
    /// nothing. Delete is overloaded too. The list of strings removes whole batches and returns a
    /// SyncResult per batch, and the statement id with decimal line ids removes detail lines from
    /// one batch. Approved, Closed, CancelApproved, Submit and CancelSubmit all take batch ids and
    /// return a list of SyncResult, so one call can succeed for some batches and not others.
    /// Payment state is found by transaction number in UpdatePaymentStatus and GetPaymentInfo.
    /// CheckPayment works from one aggregated pay deal number, covering every bill under it, and
    /// returns a list of strings. InitParam takes a billing_rec_statement model, not an id.
    /// </summary>
    public interface IReceiveStatementService
    {
        #region 支付回调金额

        /// <summary>
        /// 发起支付
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        string Create(BillingRecStatementEditDTO dto);

        /// <summary>
        /// 发起支付
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="detailDtos"></param>
        /// <returns></returns>
        string Create(BillingRecStatementEditDTO dto, List<BillingRecStatementDetailEditDTO> detailDtos);

        /// <summary>
        /// 保存账单支付信息
        /// </summary>
        /// <param name="savePaymentInfoDto"></param>
        string SavePaymentInfo(SavePaymentInfoDTO savePaymentInfoDto);

        /// <summary>
        /// 更新支付状态
        /// </summary>
        /// <param name="transNo"></param>
        void UpdatePaymentStatus(string transNo);

        /// <summary>
        /// 获取账单支付信息
        /// </summary>
        /// <param name="getPaymentInfoDto"></param>
        string GetPaymentInfoAndUpdate(GetPaymentInfoDTO getPaymentInfoDto);

        /// <summary>
        /// 获取账单支付信息
        /// </summary>
        /// <param name="transNo"></param>
        string GetPaymentInfo(string transNo);

        /// <summary>
        /// 获取账单支付信息列表
        /// </summary>
        /// <param name="searchParameters"></param>
        List<TeldefenStatementPaymentDto> SearchPaymentList(SearchParameters searchParameters);

        /// <summary>
        /// 获取账单支付日志信息列表
        /// </summary>
        /// <param name="searchParameters"></param>
        List<StatementPaymentLineDTO> SearchPaymentLineList(SearchParameters searchParameters);

        /// <summary>
        /// 获取账单支付退款信息列表
        /// </summary>
        /// <param name="searchParameters"></param>
        List<TeldefenStatementPaymentRefundDto> SearchPaymentRefundList(SearchParameters searchParameters);

        /// <summary>
        /// 保存账单退款信息
        /// </summary>
        /// <param name="savePaymentInfoDto"></param>
        string SaveStatementRefundInfo(SaveStatementRefundInfoDTO savePaymentInfoDto);

        /// <summary>
        /// 退款回调
        /// </summary>
        /// <param name="savePaymentInfoDto"></param>
        string StatementRefundCallback(StatementRefundCallbackDTO savePaymentInfoDto);

        /// <summary>
        /// 收银台回调店聚合单号下所有账单合法性检查
        /// </summary>
        /// <param name="payDealNo"></param>
        List<string> CheckPayment(string payDealNo);
        #endregion

        #region 生命周期

        /// <summary>
        /// 删除账单批
        /// </summary>
        /// <param name="statementIds"></param>
        List<SyncResult> Delete(List<string> statementIds);

        /// <summary>
        /// 账单批审核
        /// </summary>
        /// <param name="statementIds"></param>
        List<SyncResult> Approved(List<string> statementIds);

        /// <summary>
        /// 账单批关闭
        /// </summary>
        /// <param name="statementIds"></param>
        List<SyncResult> Closed(List<string> statementIds);

        /// <summary>
        /// 取消审核账单批
        /// </summary>
        /// <param name="statementIds"></param>
        List<SyncResult> CancelApproved(List<string> statementIds);

        /// <summary>
        /// 创建
        /// </summary>
        void Create(List<BillingRecStatementDetailEditDTO> dtos);

        /// <summary>
        /// 编辑账单批头
        /// </summary>
        void Edit(BillingRecStatementEditDTO dto);

        /// <summary>
        /// 编辑账单批明细
        /// </summary>
        /// <param name="dto"></param>
        void EditDetail(BillingRecStatementDetailEditDTO dto);

        /// <summary>
        /// 删除账单批明细
        /// </summary>
        /// <param name="statementId"></param>
        /// <param name="lineIds"></param>
        void Delete(string statementId, List<decimal> lineIds);
        #endregion

        #region 查询
        /// <summary>
        /// 查询账单批头列表
        /// </summary>
        /// <param name="seachParameters"></param>
        List<BillingRecStatementQueryDTO> Search(SearchParameters seachParameters);

        /// <summary>
        /// 查询账单批明细列表
        /// </summary>
        List<BillingRecStatementDetailQueryDTO> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// 获取账单批头明细
        /// </summary>
        /// <param name="statementId">账单批Id</param>
        BillingRecStatementEditDTO Get(string statementId);

        /// <summary>
        /// 获取账单批明细
        /// </summary>
        /// <param name="statementId">账单批Id</param>
        /// <param name="lineId">明细Id</param>
        BillingRecStatementDetailEditDTO GetDetail(string statementId, decimal lineId);
        #endregion

        /// <summary>
        /// 检查应收账单记录是否符合
        /// </summary>
        /// <param name="receivableIds">应收账单Ids</param>
        void CheckReceivable(List<string> receivableIds);

        /// <summary>
        /// 提交账单批
        /// </summary>
        /// <param name="statementIds"></param>
        List<SyncResult> Submit(List<string> statementIds);

        /// <summary>
        /// 取消提交账单批
        /// </summary>
        /// <param name="statementIds"></param>
        List<SyncResult> CancelSubmit(List<string> statementIds);

        /// <summary>
        /// 初始化账单批一些参数
        /// </summary>
        /// <param name="order"></param>
        void InitParam(billing_rec_statement order);

        #region 报表部分的UDF接口
        /// <summary>
        /// 更新账单批表头UDF栏位
        /// </summary>
        /// <param name="udfDto"></param>
        void UpdateUdfFields(UDFSettingDTO udfDto);

        /// <summary>
        /// 更新账单批Udf
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="udf"></param>
        void UpdateUdf(List<string> orderId, UDFSettingDTO udf);
        #endregion
    }
}
