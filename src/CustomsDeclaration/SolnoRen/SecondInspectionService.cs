/*
 * Lists the completed inspection history rows that are open to a second inspection, and turns
 * chosen rows into new QC detail lines. SearchQcHistory fills a raw SQL template with the caller's
 * conditions and a page window, then maps the rows to DTOs. SecondaryInspectionConfirm first locks
 * every QC order it touches, then finds the highest line number of each order. For each chosen
 * history row it adds a new detail line and raises the quantity already declared on that row. All
 * inserts and updates are saved by the single Commit at the end.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result.Webwork;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public class SecondInspectionService : BaseInspectionService
    {
        public SecondInspectionService(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>The second inspection is the QC step after the pre-QC of FirstInspectionService.</summary>
        protected override string QcType => QcFlow.Qc;//设置质检类型

        /// <summary>
        /// 查询二次报检数据
        /// </summary>
        public List<QcDetailHistoryQueryDTO> SearchQcHistory(SearchParameters search, string OrderType)
        {
            // A null or empty list is replaced so the prefixing and the optional order-type
            // condition below always have a list to work on.
            if (search.QueryModel.Items.IsEmpty())
            {
                search.QueryModel.Items = new List<ConditionItem>();
            }
            // The caller's fields are given the qdh alias before the order-type condition is
            // added, so the r alias of that condition is not prefixed as well.
            search.QueryModel.Items.ForEach(x => x.Field = $"qdh.{x.Field}");
            if (OrderType.IsNotNullOrEmpty())
            {
                search.AddQueryModel(x =>
                {
                    x.Field = "r.RECEIPT_TYPE_SC";
                    x.Method = QueryMethod.Equal;
                    x.Value = OrderType;
                });
            }

            // With no conditions the placeholder becomes empty; otherwise the clause starts with
            // AND so it goes after text the template already holds.
            var whereSql = search.GetSqlWhere().IsNullOrEmpty()
                ? string.Empty
                : "AND " + search.GetSqlWhere();
            // The offset is (CurrentPage - 1) * PageSize, so CurrentPage 3 and PageSize 20 give
            // LIMIT 40,20, and pages count from 1.
            var executeSql = VALVATRASql.GET_SECOND_INSPECTION_DATA.Replace("#WHERE#", whereSql).Replace("#LIMIT#", $"LIMIT {(search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize},{search.PageInfo.PageSize}");
            var result = _repo.SqlQuery<qc_detail_history>(executeSql);

            return WmsAutoMapper.Mapper.Map<List<qc_detail_history>, List<QcDetailHistoryQueryDTO>>(result);
        }

        /// <summary>
        /// 二次报检确认
        /// </summary>
        public void SecondaryInspectionConfirm(List<SecondaryInspectionDTO> SecondaryInspectionDtos)
        {
            //加锁
            var tag = "SecondaryInspectionConfirm";
            // NoWait applies to the function-level lock, and using releases the manager only when
            // the method ends, after Commit.
            using var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(tag, null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            quantumLockManager.SetWhId(Common.CommonMethod.GetWhGid(Unity));
            // Each distinct QC_ID is locked with three retries, so two confirmations on the same
            // QC order never run together.
            foreach (var item in SecondaryInspectionDtos.GroupBy(g => g.QC_ID))
            {
                quantumLockManager.Init(item.Key, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                quantumLockManager.Lock();
            }

            //更新质检单，多次二次报检会改变质检明细ID序列
            var qcIds = SecondaryInspectionDtos.Select(x => x.QC_ID).Distinct().ToList();
            var lineMax = _repo.GetByQuery<qc_detail>(x => qcIds.Contains(x.QC_ID))
                .GroupBy(x => x.QC_ID)
                .ToDictionary(x => x.Key, y => y.Max(n => n.LINE_ID));

            //复制二次报检历史数据到报检明细并更新
            var guIds = SecondaryInspectionDtos.Select(x => x.GUID).ToList();
            // Only rows in Complete status are handled; GUIDs that match no such row are skipped
            // without an error.
            var qcDetailHistorys = _repo.GetByQuery<qc_detail_history>(x =>
                          guIds.Contains(x.GUID) && x.STATUS_SC == QcStatus.Complete);

            foreach (var qdh in qcDetailHistorys)
            {
                var siDto = SecondaryInspectionDtos.FirstOrDefault(x => x.GUID == qdh.GUID);
                // UDF1 holds the quantity already declared. With QC_QTY 10, UDF1 4 and
                // INSPECTION_QTY 7, the result is -1 and the call throws before Commit is reached.
                if ((qdh.QC_QTY ?? 0) - (CommonMethod.ConvertString2Decimal(qdh.UDF1)) - (siDto.INSPECTION_QTY) < 0)
                {
                    throw new BusinessException($"质检单{qdh.QC_ID}质检结果待报检量大于未报检量");
                }

                var qcDetail = _repo.GetByID<qc_detail>(qdh.QC_ID, qdh.QC_LINE_ID);

                var qcDetailNew = CreateQcDetail(qcDetail, siDto);
                qcDetailNew.LINE_ID = ++lineMax[qdh.QC_ID];
                // QCD_UDF6 gets the history's UDF2 plus one, so UDF2 2 gives "3".
                qcDetailNew.QCD_UDF6 = (CommonMethod.ConvertString2Decimal(qdh.UDF2) + 1).ToString();
                qcDetailNew.LOT = qdh.TO_LOT;//表QC_DETAIL_HISTORY的TO_LOT字段来存放表QC_DETAIL的LOT字段的值
                qcDetailNew.RECEIPT_LINE_ID = CommonMethod.ConvertString2Decimal(qdh.UDF10);//来源单据明细行号
                UnitOfWorkWrap.Insert(qcDetailNew);
                // The declared quantity grows by this request, so 4 plus 5 is stored as "9", and
                // that amount is counted by the check above on the next confirmation.
                UpdateQcDetailHistory(qdh,
                    new qc_detail_history()
                    {
                        UDF1 = (CommonMethod.ConvertString2Decimal(qdh.UDF1) +
                                siDto.INSPECTION_QTY).ToString()
                    });
            }

            AppServiceCommon.Commit(this);
        }
    }
}
