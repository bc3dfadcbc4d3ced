using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Billing statement contract, covering payment and refund exchange with a third party, status
    /// changes and statement editing.
    /// </summary>
    public interface IReceiveStatementService
    {
        #region 【接口】推送第三方财务

        /// <summary>
        /// 保存支付信息
        /// </summary>
        /// <param name="savePaymentInfoDto"></param>
        /// <returns></returns>
        string SavePaymentInfo(SavePaymentInfoDTO savePaymentInfoDto);


        /// <summary>
        /// 更新支付状态
        /// </summary>
        void UpdatePaymentStatus(string transNo);


        /// <summary>
        /// 获取支付信息
        /// </summary>
        /// <param name="getPaymentInfoDto"></param>
        /// <returns></returns>
        string GetPaymentInfoAndUpdate(GetPaymentInfoDTO getPaymentInfoDto);


        /// <summary>
        /// 获取支付信息
        /// </summary>
        string GetPaymentInfo(string transNo);


        /// <summary>
        /// 查询支付记录
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<TeldefenStatementPaymentDto> SearchPaymentList(SearchParameters searchParameters);

        /// <summary>
        /// 查询支付详细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<StatementPaymentLineDTO> SearchPaymentLineList(SearchParameters searchParameters);

        /// <summary>
        /// 查询退款记录
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<TeldefenStatementPaymentRefundDto> SearchPaymentRefundList(SearchParameters searchParameters);


        /// <summary>
        /// 调用structure-api接口获取申请退款链接
        /// </summary>
        /// <param name="savePaymentInfoDto"></param>
        /// <returns></returns>
        string SaveStatementRefundInfo(SaveStatementRefundInfoDTO savePaymentInfoDto);

        /// <summary>
        /// 获取退款回调信息 来自3方structure-api
        /// </summary>
        /// <param name="savePaymentInfoDto"></param>
        /// <returns></returns>
        string StatementRefundCallback(StatementRefundCallbackDTO savePaymentInfoDto);
        #endregion

        #region 添加支付状态并进行业务状态自动变更
        /// <summary>
        /// 更改支付状态
        /// </summary>
        List<string> CheckPayment(string payDealNo);
        /// <summary>
        /// 删除对账单
        /// </summary>
        /// <param name="statementIds"></param>
        /// <returns></returns>
        List<SyncResult> Delete(List<string> statementIds);
        /// <summary>
        /// 批量审核对账单
        /// </summary>
        /// <param name="statementIds"></param>
        /// <returns></returns>
        public List<SyncResult> Approved(List<string> statementIds);
        /// <summary>
        /// 批量关闭
        /// </summary>
        public List<SyncResult> Closed(List<string> statementIds);
        /// <summary>
        /// 批量撤销审核对账单
        /// </summary>
        /// <param name="statementIds"></param>
        /// <returns></returns>
        List<SyncResult> CancelApproved(List<string> statementIds);
        #endregion 添加支付状态并进行业务状态自动变更
        #region 【接口】仓储对账
        /// <summary>
        /// 批量生成对账单
        /// </summary>
        /// <param name="dto"></param>
        string Create(BillingRecStatementEditDTO dto);
     
        /// <summary>
        /// 批量生成对账单
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="detailDtos"></param>
        string Create(BillingRecStatementEditDTO dto, List<BillingRecStatementDetailEditDTO> detailDtos);

        /// <summary>
        /// 批量生成对账单
        /// </summary>
        /// <param name="dtos"></param>
        void Create(List<BillingRecStatementDetailEditDTO> dtos);

        /// <summary>
        /// 编辑对账单
        /// </summary>
        /// <param name="dto"></param>
        void Edit(BillingRecStatementEditDTO dto);

        /// <summary>
        /// 编辑对账单明细
        /// </summary>
        /// <param name="dto"></param>
        void EditDetail(BillingRecStatementDetailEditDTO dto);

        /// <summary>
        /// 删除对账单明细
        /// </summary>
        /// <param name="statementId"></param>
        /// <param name="lineIds"></param>
        void Delete(string statementId, List<decimal> lineIds);

        /// <summary>
        /// 对账单查询
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<BillingRecStatementQueryDTO> Search(SearchParameters seachParameters);

        /// <summary>
        /// 对账单明细查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<BillingRecStatementDetailQueryDTO> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// 对账单查询
        /// </summary>
        BillingRecStatementEditDTO Get(string statementId);

        /// <summary>
        /// 对账单查询
        /// </summary>
        BillingRecStatementDetailEditDTO GetDetail(string statementId, decimal lineId);


        /// <summary>
        /// Validates the receivables before they are used on a statement. It returns nothing, so
        /// failures must be reported another way.
        /// </summary>
        void CheckReceivable(List<string> receivableIds);
        /// <summary>
        /// 对账单提交
        /// </summary>
        /// <param name="statementIds"></param>
        /// <returns></returns>
        List<SyncResult> Submit(List<string> statementIds);

        /// <summary>
        /// Reverses Submit for the listed statements, with one result per statement.
        /// </summary>
        List<SyncResult> CancelSubmit(List<string> statementIds);

        /// <summary>
        /// Sets the current statement order that later calls work on.
        /// </summary>
        void InitParam(billing_rec_statement order);

        /// <summary>
        /// Updates user-defined fields for the current statement. UpdateUdf does the same for an
        /// explicit list of orders.
        /// </summary>
        void UpdateUdfFields(UDFSettingDTO udfDto);

        /// <summary>
        /// Applies the same udf values to every order id in the list.
        /// </summary>
        void UpdateUdf(List<string> orderId, UDFSettingDTO udf);
        #endregion 【接口】仓储对账
    }
}
