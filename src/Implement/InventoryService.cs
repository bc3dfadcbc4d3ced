/*
 * Reads inventory count detail rows for counting screens. CheckInventory totals COUNT_QTY over
 * every row a query matches, loading them in batches of 1000. GetInvCountDetail returns only the
 * number of matching rows, using a one-row page. InvCountNextLoc loads all rows of one count,
 * orders them by location and by any location sort fields in the count's rule (through
 * InvCountFieldSort and SortInvCountDetails), then returns the next still-countable row after a
 * given location, wrapping to the start when none follows.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Command.Process;
using Quantum.Framework.Utils;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Services;
using SCM.Contract.Cloud;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.WebApi;
using SCM.WMS7.DTO.Api.Request.WebWork;
using SCM.WMS7.DTO.Api.Response;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Dynamic;
using SCM.WMS7.Service.Common.Events;
using SCM.WMS7.Service.Common.Interface;
using SCM.WMS7.Service.Common.Repository;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.ServiceModel;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Implement
{
    /// <summary>
    /// 库存管理-库存关系维护
    /// </summary>
    public class InventoryService
    {
        private CrudRepository<inv_count_detail> _inv_count_detailCrud;
        private Quantum.Framework.IWmsWorkContext _unity;
        private CrudRepository _repo;

        /// <summary>
        /// Sets the work context and resolves the repositories the members read (never assigned before).
        /// </summary>
        public InventoryService(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            _inv_count_detailCrud = unity.Resolve<CrudRepository<inv_count_detail>>();
            _repo = unity.Resolve<CrudRepository>();
        }

        /// <summary>
        /// RF盘点汇总: the total counted quantity (Compute) of the count detail rows the request selects, read page by page.
        /// isUpdateInventory: what it would refresh is shown nowhere (the RF caller passes it on); the total is read either way.
        /// </summary>
        public InvCountRes CheckInventory(SearchParameters request, bool isUpdateInventory = false)
        {
            var response = new InvCountRes();
            // All matching rows are gathered into one list by CommonMethod.BatchSearchProcess,
            // 1000 per batch, before anything is summed.
            var details = CommonMethod.BatchSearchProcess(search => _inv_count_detailCrud.GetByPage(search, "", true).ToList(), request.QueryModel, 1000);
            Compute(response, details);
            return response;
        }


        /// <summary>
        /// 排序
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        private List<inv_count_detail> SortInvCountDetails(List<inv_count_detail> details)
        {
            // Precondition: details must be non-empty. The count id is taken from the first row,
            // so the rule of that count orders the whole list.
            var invcountid = details.First().INVCOUNT_ID;

            var invcountfieldSort = InvCountFieldSort(invcountid);

            // With no usable sort fields the incoming order, LOC ascending from InvCountNextLoc,
            // is kept.
            if (string.IsNullOrEmpty(invcountfieldSort))
                return details;

            var resultList = new List<inv_count_detail>();

            // Grouping by LOC keeps each location's rows together, in their incoming order, so
            // they can be emitted as a block.
            var dict = details.GroupBy(x => x.LOC).ToDictionary(x => x.Key, x => x.ToList());

            var search = new SearchParameters();

            // The location table is queried for the distinct LOC values and sorted by the rule's
            // sort string, so the returned locations set the output order.
            search.QueryModel.Items.Add(new ConditionItem
            {
                Field = nameof(location.LOC),
                Method = QueryMethod.In,
                Value = dict.Keys.ToArray()
            });

            foreach (var loc in CommonMethod.BatchSearchProcess(search1 => _repo.GetByPage<location>(search1, "", false).Select(x => x.LOC).ToList(), search.QueryModel, 1000, invcountfieldSort))
            {
                // Detail rows whose LOC has no location record never appear in resultList.
                resultList.AddRange(dict[loc]);
            }

            return resultList;
        }

        /// <summary>
        /// 校验库存动态值
        /// </summary>
        /// <param name="invRepo"></param>
        /// <param name="d"></param>
        private void SetCurrentTimeInvQty(DynamicInvRepository invRepo, InvCountDetailQueryDTO d)
        {
            List<string> fields = new List<string>
            {
                nameof(InvCountDetailQueryDTO.INV_QTY), nameof(InvCountDetailQueryDTO.AVAILABLE_QTY), nameof(InvCountDetailQueryDTO.SKU_NAME),
            };

            // Only INV_QTY and AVAILABLE_QTY from the summary are copied onto the row, although
            // SKU_NAME is requested too.
            var sumQty = invRepo.SearchSummaryQty(d, fields.ToArray());

            d.INV_QTY = sumQty.INV_QTY;
            d.AVAILABLE_QTY = sumQty.AVAILABLE_QTY;
        }


        /// <summary>
        /// 获取明细数量
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public InvCountDetailRes GetInvCountDetail(SearchParameters request)
        {
            var result = new InvCountDetailRes();

            // Overwrites the caller's paging to a single row with the total requested; the count
            // is then read from request.PageInfo.TotalCount, so only one row is materialised.
            request.PageInfo.CurrentPage = 1;
            request.PageInfo.PageSize = 1;
            request.PageInfo.IsGetTotalCount = true;
            var list = _inv_count_detailCrud.GetByPage(request, "", true).ToList();
            // With no match, DetailCount keeps its default value.
            if (list == null || !list.Any())
            {
                return result;
            }
            result.DetailCount = request.PageInfo.TotalCount;
            return result;
        }

        /// <summary>
        /// 查询盘点下一货位
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="loc"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public InvCountDetailQueryDTO InvCountNextLoc(string invCountId,string loc)
        {
            var result = new InvCountDetailQueryDTO();

            // One page of up to 99999 rows is used so that the whole count can be scanned in
            // memory.
            SearchParameters searchParameters1 = new SearchParameters
            {
                PageInfo = new PageInfo
                {
                    CurrentPage = 1,
                    IsPaging = true,
                    PageSize = 99999,
                }
            };
            searchParameters1.QueryModel.Items.Add(new ConditionItem
            {
                Field = nameof(inv_count_detail.INVCOUNT_ID),
                Method = QueryMethod.Equal,
                Value = invCountId
            });
            //按货位号正序排
            searchParameters1.PageInfo.SortField = $"{nameof(inv_count_detail.LOC)} ASC";
            var details = _inv_count_detailCrud.GetByPage(searchParameters1, "", false).ToList();

            // Re-orders the rows by the count rule's location sort fields when the rule defines
            // any.
            details = SortInvCountDetails(details);

            // The last match is used, so when several rows share loc the search resumes after all
            // of them; rows A, A, B with loc A give index 1, and B is the next candidate.
            var index = details.FindLastIndex(s => s.LOC.Equals(loc));
            if (index == -1)
            {
                throw new BusinessException(string.Format(C.R("货位:[{0}],未匹配到盘点明细无法跳转至下一货位"), loc));
            }
            // Status 10, 20 and 25 are the rows still eligible to be counted. Among the remaining
            // rows the first in sorted order is taken.
            var nextLoc = details.Skip(index + 1).Where(s => s.INVCOUNT_STATUS_SC == 10 || s.INVCOUNT_STATUS_SC == 20 || s.INVCOUNT_STATUS_SC == 25).FirstOrDefault();
            if (index + 1 < details.Count && nextLoc != null)
            {
                return nextLoc.Map<inv_count_detail, InvCountDetailQueryDTO>();
            }
            // When nothing eligible follows loc, the first eligible row of the whole list is
            // returned, which can be at or before loc.
            return details.Where(s => s.INVCOUNT_STATUS_SC == 10 || s.INVCOUNT_STATUS_SC == 20 || s.INVCOUNT_STATUS_SC == 25).FirstOrDefault().Map<inv_count_detail, InvCountDetailQueryDTO>();
        }


        /// <summary>
        /// 获取盘点规则排序
        /// </summary>
        /// <param name="invCountId"></param>
        /// <returns></returns>
        private string InvCountFieldSort(string invCountId)
        {
            var invCount = _repo.GetByID<inv_count>(invCountId);

            // Only active sort entries of this count's rule are considered.
            var rules = _repo.GetByQuery<inv_count_sort>(i => i.INVCOUNT_RULE_ID == invCount.INVCOUNT_RULE_ID && i.IS_ACTIVE == "Y", true, false);

            if (rules != null && rules.Count > 0)
            {

                var sortField = string.Empty;

                // Rule fields are matched case-sensitively against location's property names;
                // entries naming anything else are skipped, so the sort string only uses columns
                // the location query can order by.
                var fields = (typeof(location).GetProperties().Select(s => s.Name)).ToList();

                // Entries are applied in EXECUTE_SEQ_NO order, which makes the first one the
                // primary sort key.
                var ruleFields = rules.OrderBy(o => o.EXECUTE_SEQ_NO).ToList().Select(s => new { s.INV_COUNT_FIELD, s.INV_COUNT_SORT_MODE }).ToList();
                bool first = true;
                ruleFields.ForEach(f =>
                {
                    if (fields.Exists(f1 => f1 == f.INV_COUNT_FIELD))
                    {
                        // For example, valid entries LOC ASC (seq 1) and X DESC (seq 2) build "LOC
                        // ASC,X DESC".
                        sortField += first ? f.INV_COUNT_FIELD + " " + f.INV_COUNT_SORT_MODE : "," + f.INV_COUNT_FIELD + " " + f.INV_COUNT_SORT_MODE;
                        first = false;
                    }
                });
                // This can be empty when no active entry names a location property, and
                // SortInvCountDetails then keeps its input order.
                return sortField;
            }
            return "";
        }


        /// <summary>
        /// 计算盘点总数
        /// </summary>
        /// <param name="response"></param>
        /// <param name="list"></param>
        private void Compute(InvCountRes response, List<inv_count_detail> list)
        {
            var qty = list.Sum(x => x.COUNT_QTY);
            // The sum is added to the response's current total through CommonMethod.GetDecPlus,
            // not assigned directly.
            response.TOTAL_COUNT_QTY = CommonMethod.GetDecPlus(response.TOTAL_COUNT_QTY, qty);
        }
    }
}
