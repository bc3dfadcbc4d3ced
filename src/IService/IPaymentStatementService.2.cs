using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Exceptions;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 付款对账单
    /// </summary>
    public interface IPaymentStatementService
    {
        /// <summary>
        /// 新建付款对账单
        /// </summary>
        string Create(BillingPayStatementEditDTO dto);

        /// <summary>
        /// 新建付款对账单和明细
        /// </summary>
        string Create(BillingPayStatementEditDTO dto, List<BillingPayStatementDetailEditDTO> detailDtos);

        /// <summary>
        /// 编辑付款对账单
        /// </summary>
        void Edit(BillingPayStatementEditDTO dto);

        /// <summary>
        /// 删除付款对账单
        /// </summary>
        List<SyncResult> Delete(List<string> statementIds);

        /// <summary>
        /// 审核通过
        /// </summary>
        List<SyncResult> Approved(List<string> statementIds);

        /// <summary>
        /// 关闭
        /// </summary>
        List<SyncResult> Closed(List<string> statementIds);

        /// <summary>
        /// 取消审核
        /// </summary>
        List<SyncResult> CancelApproved(List<string> statementIds);

        /// <summary>
        /// 新建付款对账单明细
        /// </summary>
        void Create(List<BillingPayStatementDetailEditDTO> dtos);

        /// <summary>
        /// 编辑付款对账单明细
        /// </summary>
        void Edit(BillingPayStatementDetailEditDTO dto);

        /// <summary>
        /// 删除付款对账单明细
        /// </summary>
        void Delete(string statementId, List<decimal> lineIds);

        /// <summary>
        /// 查询付款对账单
        /// </summary>
        List<BillingPayStatementQueryDTO> Search(SearchParameters seachParameters);

        /// <summary>
        /// 查询付款对账单明细
        /// </summary>
        List<BillingPayStatementDetailQueryDTO> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// 查询付款对账单
        /// </summary>
        BillingPayStatementEditDTO Get(string statementId);

        /// <summary>
        /// 查询付款对账单明细
        /// </summary>
        BillingPayStatementDetailEditDTO GetDetail(string statementId, decimal lineId);

        /// <summary>
        /// 校验应付账单
        /// </summary>
        void CheckPayable(List<string> payableIds);
        /// <summary>
        /// 提交
        /// </summary>
        List<SyncResult> Submit(List<string> statementIds);
        /// <summary>
        /// 直接取消提交
        /// </summary>
        List<SyncResult> CancelSubmit(List<string> statementIds);

        /// <summary>
        /// Applies one UDF setting to every statement id in the list. Despite its singular name,
        /// orderId holds many ids.
        /// </summary>
        void UpdateUdf(List<string> orderId,SCM.WMS7.DTO.Api.UDFSettingDTO udf);
    }
}
