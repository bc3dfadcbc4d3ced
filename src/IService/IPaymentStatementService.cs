using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 应付接口
    /// </summary>
    public interface IPaymentStatementService
    {

        #region 结算单

        /// <summary>
        /// 创建付款单
        /// </summary>
        /// <param name="dto">付款单主</param>
        /// <returns>付款单ID</returns>
        string Create(BillingPayStatementEditDTO dto);

        /// <summary>
        /// 创建付款单
        /// </summary>
        /// <param name="dto">付款单主</param>
        /// <param name="detailDtos">付款单明细</param>
        /// <returns>付款单ID</returns>
        string Create(BillingPayStatementEditDTO dto, List<BillingPayStatementDetailEditDTO> detailDtos);

        /// <summary>
        /// 编辑付款单
        /// </summary>
        /// <param name="dto">付款单主</param>
        void Edit(BillingPayStatementEditDTO dto);

        /// <summary>
        /// 删除付款单
        /// </summary>
        /// <param name="statementIds">付款单ID集合</param>
        /// <returns>付款单ID操作结果</returns>
        List<SyncResult> Delete(List<string> statementIds);

        /// <summary>
        /// 付款单批准
        /// </summary>
        /// <param name="statementIds">付款单ID集合</param>
        /// <returns>付款单ID操作结果</returns>
        List<SyncResult> Approved(List<string> statementIds);

        /// <summary>
        /// 付款单关闭
        /// </summary>
        /// <param name="statementIds">付款单ID集合</param>
        /// <returns>付款单ID操作结果</returns>
        List<SyncResult> Closed(List<string> statementIds);

        /// <summary>
        /// 付款单撤销批准
        /// </summary>
        /// <param name="statementIds">付款单ID集合</param>
        /// <returns>付款单ID操作结果</returns>
        List<SyncResult> CancelApproved(List<string> statementIds);

        /// <summary>
        /// 付款单提交
        /// </summary>
        /// <param name="statementIds">付款单ID集合</param>
        /// <returns>操作结果集合</returns>
        List<SyncResult> Submit(List<string> statementIds);

        /// <summary>
        /// 付款单撤销提交
        /// </summary>
        /// <param name="statementIds">付款单ID集合</param>
        /// <returns>操作结果集合</returns>
        List<SyncResult> CancelSubmit(List<string> statementIds);

        /// <summary>
        /// 修改应付单自定
        /// </summary>
        /// <param name="orderId">应付单ID集合</param>
        /// <param name="udf">修改应付单自定</param>
        void UpdateUdf(List<string> orderId, UDFSettingDTO udf);

        #endregion

        #region 结算单明细

        /// <summary>
        /// 创建付款单明细
        /// </summary>
        /// <param name="dtos">付款单明细</param>
        void Create(List<BillingPayStatementDetailEditDTO> dtos);

        /// <summary>
        /// 编辑付款单明细
        /// </summary>
        /// <param name="dto">付款单明细</param>
        void Edit(BillingPayStatementDetailEditDTO dto);

        /// <summary>
        /// 删除付款单明细
        /// </summary>
        /// <param name="statementId">付款单ID</param>
        /// <param name="lineIds">行号集合</param>
        void Delete(string statementId, List<decimal> lineIds);

        #endregion

        /// <summary>
        /// 根据条件获取付款单
        /// </summary>
        /// <param name="seachParameters">搜索条件</param>
        /// <returns>付款单主</returns>
        List<BillingPayStatementQueryDTO> Search(SearchParameters seachParameters);

        /// <summary>
        /// 根据条件获取付款单明细
        /// </summary>
        /// <param name="searchParameters">搜索条件</param>
        /// <returns>付款单明细</returns>
        List<BillingPayStatementDetailQueryDTO> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// 根据ID获取付款单DTO
        /// </summary>
        /// <param name="statementId">付款单ID</param>
        /// <returns>付款单编辑DTO</returns>
        BillingPayStatementEditDTO Get(string statementId);

        /// <summary>
        /// 根据付款单ID与行号获取付款单ID
        /// </summary>
        /// <param name="statementId">收付款单ID</param>
        /// <param name="lineId">行号</param>
        /// <returns>付款单明细DTO</returns>
        BillingPayStatementDetailEditDTO GetDetail(string statementId, decimal lineId);

        #region 扣减扣减费用

        /// <summary>
        /// 添加至付款单
        /// </summary>
        /// <param name="payableIds">待匹配的费用ID</param>
        void CheckPayable(List<string> payableIds);

        #endregion
    }
}
