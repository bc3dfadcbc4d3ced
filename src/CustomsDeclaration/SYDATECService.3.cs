/*
 * Runs a paged quality-inspection detail search and a receiving cancellation for a receipt. The
 * search checks that the created-date condition spans at most one month, adds a status filter, and
 * then merges matching rows into one summed row per QC, SKU and lot key before paging. The
 * cancellation picks receipt history rows, groups them by case and, when present, by RDH_UDF3, and
 * cancels each group in its own child work context. A failure in one case is logged and reported
 * as an "N" result, and the loop moves on to the other cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Record;
using SCM.WMS7.DTOConvert;
using SCM.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.QualityInspection;
using SCM.WMS7.Service.RF;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Vas;
using Quantum.FrameWorkCore.NetCore;
using Quantum.Log.Base;
using SCM.Contract.Log;
using SCM.Contract.Configration;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7.IService;
using Quantum.Framework.Infrastructure;
using SCM.Contract.RoleManage;
using SCM.WMS7.Service.LabelReport;
using SCM.WMS7.Service;

using SCM.Contract.WebApi;
using SCM.WMS7.Model.App.Models;
using SCM.WMS7.DTO.WebUi;
using Quantum.FrameWorkCore.AppSettingEx;

using SCM.Contract.WMS7;
using Quantum.Framework.Core.NetFranework.Model;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.RY;

using SCM.Contract.WebWork.IService;
using SCM.Contract.WebWork;
using SCM.Contract.WebAPI;
using SCM.WMS7.Service.Core;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SYDATECService
    {
        /// <summary>
        /// Used only to resolve the warehouse configuration that each child container is built
        /// from.
        /// </summary>
        IWmsWorkContext unity;
        private CrudRepositoryBase _repo;
         public List<QcDetailQueryDTO> SearchQcDetails(SearchParameters seachParameters)
        {
            // Values of every CREATED_DATE condition. One value is treated as a lower bound; two
            // are treated as start and end, and any further values are ignored.
            List<object> crteateTiems = seachParameters.QueryModel.Items.Where(a => a.Field == nameof(qc_detail.CREATED_DATE)).Select(s => s.Value).ToList();
            if (StringHelper.IsEmpty(crteateTiems))
                throw new BusinessException(C.R("质检明细") + ":" + C.R("请先设置创建日期的查询时间！"));
            if (crteateTiems.Count == 1)
            {
                // With a single date, the start may be no earlier than one month before today. If
                // today is the 15th, a start on the 10th of the previous month is rejected.
                var maxConvert = DateTime.Now.Date.AddMonths(-1);
                var firstValueTimeb = Convert.ToDateTime(crteateTiems.FirstOrDefault());
                if (DateTime.Compare(maxConvert, firstValueTimeb) == 1)
                    throw new BusinessException(C.R("质检明细") + ":" + C.R("查询日期不能超过一个月！"));
            }
            else
            {
                // With two dates, the end may not be later than the start plus one calendar month.
                // AddMonths clamps to month length, so a start on 31 January allows an end up to
                // the last day of February.
                var firstValueTimea = Convert.ToDateTime(crteateTiems[0]);
                var maxConvert = firstValueTimea.AddMonths(1);
                if (DateTime.Compare(Convert.ToDateTime(crteateTiems[1]), maxConvert) == 1)
                    throw new BusinessException(C.R("质检明细") + ":" + C.R("日期之间间隔不能超过一个月！"));
            }
            // Added only after the date checks, so this status filter is never read as a date
            // condition.
            seachParameters.QueryModel.Items.Add(new ConditionItem { Field = nameof(qc_detail.QC_STATUS_SC), Method = QueryMethod.IN, Value = new int[] { QcStatus.Complete, OrderStatus.Closed } });

            var qcDetails = _repo.GetQueryableByQuery<qc_detail>().Where(seachParameters.QueryModel, "");

            // Rows are loaded into memory before grouping, so grouping and the sums run
            // client-side. Rows sharing QC_ID, SKU_ID, EXTERNAL_LOT and LOT_ATTR01 become one DTO.
            var qcDetailQuerys = qcDetails
                .ToList()
                .GroupBy(g => new { g.QC_ID, g.SKU_ID, g.EXTERNAL_LOT, g.LOT_ATTR01 })
                    .Select(s =>
                    {
                        // Fields that are not quantities come from the first row of the group
                        // only.
                        var dto = AutoMapperTool.Map<qc_detail, QcDetailQueryDTO>(s.First(), new QcDetailQueryDTO());
                        dto.EXPECTED_QTY = s.Sum(b => b.EXPECTED_QTY);
                        dto.QC_SKIP_QTY = s.Sum(c => c.QC_SKIP_QTY);
                        dto.QCD_SKIP_QTY = s.Sum(d => d.QCD_SKIP_QTY);
                        dto.GOOD_SKIP_QTY = s.Sum(e => e.GOOD_SKIP_QTY);
                        dto.QC_QTY = s.Sum(f => f.QC_QTY);
                        dto.QCD_QTY = s.Sum(g => g.QCD_QTY);
                        dto.GOOD_QTY = s.Sum(h => h.GOOD_QTY);
                        dto.DAMAGE_QTY = s.Sum(i => i.DAMAGE_QTY);
                        dto.HOLD_QTY = s.Sum(j => j.HOLD_QTY);
                        // Keeps the merged source line IDs, comma-separated, so each summed row
                        // can be traced back.
                        dto.LINE_IDS = String.Join(",", s.Select(k => k.LINE_ID));
                        return dto;
                    })
                .ToList();
            // Paging runs on the grouped list, so page size counts merged rows rather than raw
            // detail rows.
            return qcDetailQuerys.Pagination(seachParameters.PageInfo);
        }
  /// <summary>
        /// 根据收货ID、取消收货的收货历史记录
        /// </summary>
        /// <param name="id"></param>
        /// <param name="historyIds"></param>
        /// <returns></returns>
        public List<SyncResult> CancelReceiving(string id, string[] historyIds)
        {
            List<SyncResult> results = new List<SyncResult>();
            bool isSuccess = false;
            // The line IDs gathered with these statuses are used only when no history IDs are
            // given. History rows on closed or cancelled lines are then left out.
            int[] closed = new int[] { CommonStatus.Closed, CommonStatus.Cancelled };

            var lineIds = _repo.GetQueryableByQuery<receipt_detail>(
                g => g.RECEIPT_ID == id
                  && closed.Contains(g.RECEIPT_STATUS_SC))
                .Select(s => s.LINE_ID)
                .ToList();
            var query = _repo.GetQueryableByQuery<receipt_detail_history>(s => s.RECEIPT_ID == id, false);
            // Explicit history GUIDs take precedence. Otherwise every history row of the receipt
            // on a still-open line is selected.
            if (!historyIds.IsEmpty())
                query = query.Where(w => historyIds.Contains(w.GUID));
            else
                query = query.Where(g => !lineIds.Contains(g.RECEIPT_LINE_ID));
            // Checked before any cancellation, so an empty selection changes nothing.
            if (!query.Any())
                throw new BusinessException("没有符合条件的收货明细");
            var list = query.Select(s => new { s.CASE_ID, s.GUID, s.RECEIPT_LINE_ID, s.RDH_UDF3 })
                .ToList()
                .GroupBy(g => g.CASE_ID)
                .ToList();
            // Resolved once and reused for every child container created below.
            var whConfig = this.unity.Resolve<WHConfigQueryDTO>();
            foreach (var item in list.ToArray())
            {
                try
                {
                    // A case either has an inner-pack value on all of its rows or on none. A mix
                    // is rejected for that case only.
                    var isNo = item.Any(a => !String.IsNullOrEmpty(a.RDH_UDF3));//判断是否有传内包装
                    if (isNo)
                    {
                        if (item.Any(a => String.IsNullOrEmpty(a.RDH_UDF3)))
                            throw new BusinessException("数据有误！箱:" + item.Key + ",存在未维护的内包装");
                        //按内包装一包进行分组
                        var packingGroups = item.ToList().GroupBy(s => s.RDH_UDF3).ToList();

                        foreach (var cell in packingGroups)
                        {
                            // Each inner pack is cancelled in its own scope with the flag set to
                            // true. If a later pack fails, the packs already done in this case
                            // stay cancelled.
                            using (var scope = UnityTool.GetCreateChildContainer(whConfig))
                            {
                                var unity = scope.WorkContext as IWmsWorkContext;
                                var histroyIds = cell.Select(s => s.GUID).ToList();
                                var lineNos = cell.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
                                this.CancelReceving(id, true, lineNos, histroyIds, unity);
                            }
                        }
                    }
                    else
                    {
                        // Without inner-pack values the case ID must be present, and the whole
                        // case is cancelled in one scope with the flag false.
                        if (item.Key.CheckIsNull())
                            throw new BusinessException("数据有误！未维护箱");
                        using (var scope = UnityTool.GetCreateChildContainer(whConfig))
                        {
                            var unity = scope.WorkContext as IWmsWorkContext;
                            var histroyIds = item.Select(s => s.GUID).ToList();
                            var lineNos = item.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
                            this.CancelReceving(id, false, lineNos, histroyIds, unity);
                        }
                    }
                    // Only the first successful case adds a "Y" result. Later successes add
                    // nothing, so the list holds at most one "Y".
                    if (!isSuccess)
                    {
                        isSuccess = true;
                        results.Add(new SyncResult { IS_OK = "Y", });
                    }
                }
                catch (Exception e)
                {
                    // Catching here lets the remaining cases run. Each failed case adds one "N"
                    // entry that carries the receipt ID and the exception message.
                    LogExExt.LogFullException("取消收货失败", e);
                    results.Add(new SyncResult
                    {
                        IS_OK = "N",
                        DATA_ID = id,
                        DATA_LINE_ID = String.Join(",", item),
                        ERROR_MSG = e.Message
                    });
                }
            }
            return results;
        }
    }
}
