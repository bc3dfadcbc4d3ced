/*
 * Handles new-product inspection with the qc type PreQc. SearchReceiptsForQuality fills a SQL
 * template with the caller's filter, an optional remaining-quantity HAVING clause and paging, and
 * maps the rows to ReceiptInspectionDTO. SubmitForInspection locks the receipt, loads the selected
 * receipt lines, creates one qc header and one qc_detail per line, and adds each submitted
 * quantity to the running total kept in RD_UDF10. Everything is committed once at the end.
 */
using SCM.WMS7.Service.Common.ApplicationService;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.ObjectEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.ConvertValue.WMS7;
using SCM.Contract.WMS7.IService.ConvertValue;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DTOExtenstion;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    /// <summary>
    /// 新品报检
    /// </summary>
    public class FirstInspectionService : BaseInspectionService
    {
        /// <summary>
        /// Overrides the base class's qc type, which is then used for the records this service
        /// creates.
        /// </summary>
        protected override string QcType { get => QcFlow.PreQc; }//设置质检类型

        public FirstInspectionService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap) { }
        /// <summary>
        /// 根据查询条件获取待质检订单
        /// </summary>
        /// <param name="search"></param>
        /// <param name="IS_CHECK_COMPLETED"></param>
        /// <returns></returns>
        public List<object> SearchReceiptsForQuality(SearchParameters search, bool IS_CHECK_COMPLETED)
        {
            // The template joins tables, so a plain RECEIPT_ID filter is rewritten to the r alias.
            var receiptIdItem = search.QueryModel.Items?.FirstOrDefault(x => x.Field == "RECEIPT_ID");
            if (receiptIdItem != null)
            {
                receiptIdItem.Field = "r.RECEIPT_ID";//解决关键字冲突
            }
            // An empty filter removes #WHERE# entirely. Otherwise the filter is appended with AND.
            // Paging is zero-based, so CurrentPage 3 with PageSize 20 gives LIMIT 40,20. When
            // IS_CHECK_COMPLETED is false, only receipts with REMAINING_CHECK_QTY above zero are
            // returned.
            var sql = VALVATRASql.GET_INSPECTION_DATA
                .Replace("#WHERE#", search.GetSqlWhere().IsNullOrEmpty() ? string.Empty : "AND " + search.GetSqlWhere()) //处理自定义查询条件
                .Replace("#HAVING#", IS_CHECK_COMPLETED ? string.Empty : "HAVING REMAINING_CHECK_QTY > 0")
                .Replace("#LIMIT#", $"LIMIT {(search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize},{search.PageInfo.PageSize}");//分页
            var result = _repo.SqlQuery<ReceiptInspectionDTO>(sql)
                .ToConvertValue<List<ReceiptInspectionDTO>>()
                .Cast<object>().ToList();
            return result;
        }

        /// <summary>
        /// 计算报检状态
        /// </summary>
        /// <param name="OrderQty"></param>
        /// <param name="CheckQty"></param>
        /// <returns></returns>
        private int GetOrderCheckSc(decimal? OrderQty, decimal? CheckQty)
        {
            // A CheckQty of 0 gives 1. An order of 10 with 4 checked gives 2, and an order of 10
            // with 10 checked gives 3. A null OrderQty or CheckQty makes the comparison false,
            // which also gives 3.
            return CheckQty == 0 ? 1 : OrderQty - CheckQty > 0 ? 2 : 3;
        }

        /// <summary>
        /// 设置已报检量及报检状态
        /// </summary>
        /// <param name="detail"></param>
        private void SetCheckInfo(ReceiptDetailsForQualityQueryDTO detail)
        {
            // RD_UDF10 is a string that holds the quantity inspected so far, so it is parsed
            // before being compared with EXPECTED_QTY.
            var checkQty = detail.RD_UDF10.ConvertString2Decimal();
            detail.CHECK_QTY = checkQty;
            detail.CHECK_SC = GetOrderCheckSc(detail.EXPECTED_QTY, checkQty);
        }

        /// <summary>
        /// 获取DTO扩展服务工厂【备注:用于转换DTO对象】
        /// </summary>
        /// <returns></returns>
        public IDTOExtensionFactory GetExtensionFactory()
        {
            return new DTOExtensionDefaultFactory();
        }

        /// <summary>
        /// 提交报检
        /// </summary>
        /// <param name="ReceiptId"></param>
        public void SubmitForInspection(string ReceiptId, List<ReceiptDetailInspectionDTO> ReceiptDetailInspectionDTOS)
        {

            var functionName = "SubmitForInspection";
            string variables = null;
            decimal? ERROR_CODE = null;
            using (var quantumLocker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(functionName, variables, ERROR_CODE, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                quantumLocker.SetWhId(this.Unity.GetWhGid());
                // The lock is keyed on the receipt alone, so it covers every line submitted in
                // this call.
                quantumLocker.Init(ReceiptId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                quantumLocker.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                var lineIds = ReceiptDetailInspectionDTOS.Select(x => x.LINE_ID).ToList();
                // Only the receipt lines named in the request are registered, so receiptDetails
                // holds just those rows.
                _receiptRelatedData.Register(ReceiptId, x => lineIds.Contains(x.LINE_ID));//注册订单相关数据
                var receiptDetails = _receiptRelatedData.GetDetails();//采购明细

                CheckDetailIsExist(ReceiptId, receiptDetails);

                _receiptRelatedData.GetDetailUdfs();
                var qc = CreateQc(ReceiptId);

                var oldQcDetail = _repo.GetQueryableByQuery<qc_detail>(d => d.RECEIPT_ID == ReceiptId, false).AsNoTracking().ToList();

                decimal LineId = oldQcDetail.IsEmpty() ? 1 : oldQcDetail.Max(d => d.LINE_ID) + 1;
                new ConvertSysCode().GetConvertDictionary("Priority");
                foreach (var item in receiptDetails)
                {
                    _receiptRelatedData.RegisterDetail(item.LINE_ID);//表,ID必须一致
                    var ReceiptDetailInspection = ReceiptDetailInspectionDTOS.FirstOrDefault(x => x.LINE_ID == item.LINE_ID);
                    // The new total is the previous RD_UDF10 value plus this submission. For
                    // example, "3" plus 5 gives 8, which throws if EXPECTED_QTY is 7.
                    var InspectionQty = _receiptRelatedData.GetDetailUdf(item.LINE_ID).RD_UDF10.ConvertString2Decimal() + ReceiptDetailInspection.INSPECTION_QTY;
                    if (item.EXPECTED_QTY < InspectionQty)
                    {
                        throw new Exception($"IDS为:{ReceiptId}行号{item.LINE_ID}的订单明细预期量小于报检量。请检查");
                    }
                    var qcDetail = CreateQcDetail(item, ReceiptDetailInspection);
                    // The counter advances once per inserted line, so lines created in the same
                    // call get consecutive numbers.
                    qcDetail.LINE_ID = LineId++; ;
                    qcDetail.QC_ID = qc.QC_ID;
                    UnitOfWorkWrap.Insert(qcDetail);
                    //只更新是为了方便回退
                    UpdateReceiptDetail(item, new receipt_detail_udf { RD_UDF10 = InspectionQty.ToString() });
                }
                // This is the only commit. A throw anywhere in the loop leaves the qc header, the
                // details and the RD_UDF10 updates all uncommitted.
                AppServiceCommon.Commit(this);
            }
        }
    }
}
