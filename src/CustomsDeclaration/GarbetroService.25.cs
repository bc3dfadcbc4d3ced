/*
 * Inventory-count (stocktaking) operations of the service, in three parts: listing count details,
 * running a count against a location, and listing stock that still lacks a count detail. The
 * search can step through locations in order, up or down with wrap-around, and return the first
 * location whose details match the caller's filters. The execute and search methods read the
 * current count id, detail type, location, scan info and task id from instance fields, and load
 * the count record into a shared field first.
 */
using FluentFTP;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Query;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExtensionMethod;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WorkPipeline;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.Response;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Setting;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cloud;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IGarbetroService, IAppService
    {
        #region 盘点
        /// <summary>
        /// Without a direction this is a plain paged query. With one, it loads every detail of the
        /// count and returns the rows of only one location: the first one after loc, in the chosen
        /// direction, whose rows pass the caller's filters.
        /// </summary>
        public List<InvCountDetailQueryDTO> SearchInvCountDetails(SearchParameters param, string loc = null, string searchLocDirection = "", bool isNextLocPrioryOpenDetail = false)
        {
            // An empty direction means no location stepping, so the caller's paging and filters go
            // straight to the repository.
            if (string.IsNullOrEmpty(searchLocDirection))
            {
                var list = _repo.GetByPage<v_inv_count_detail>(param).ToList();
                return WmsAutoMapper.Mapper.Map(list, new List<InvCountDetailQueryDTO>());
            }
            else
            {
                List<v_inv_count_detail> rs = new List<v_inv_count_detail>();

                // Only these three keys are copied into the bulk query; the rest of
                // param.QueryModel is applied later, to each location's rows in memory.
                var conditions = new List<ConditionItem>();
                if (param.QueryModel.Items.Any(p => new List<string>() { "INVCOUNT_ID" }.Contains(p.Field)))
                {
                    conditions.Add(new ConditionItem
                    {
                        Field = "INVCOUNT_ID",
                        Value = param.QueryModel.Items.FirstOrDefault(p => p.Field == "INVCOUNT_ID")?.Value
                    });
                }
                if (param.QueryModel.Items.Any(p => new List<string>() { "INVCOUNT_DETAIL_TYPE" }.Contains(p.Field)))
                {
                    conditions.Add(new ConditionItem
                    {
                        Field = "INVCOUNT_DETAIL_TYPE",
                        Value = param.QueryModel.Items.FirstOrDefault(p => p.Field == "INVCOUNT_DETAIL_TYPE")?.Value
                    });
                }
                if (param.QueryModel.Items.Any(p => new List<string>() { "INVCOUNT_TASK_ID" }.Contains(p.Field)))
                {
                    conditions.Add(new ConditionItem
                    {
                        Field = "INVCOUNT_TASK_ID",
                        Value = param.QueryModel.Items.FirstOrDefault(p => p.Field == "INVCOUNT_TASK_ID")?.Value
                    });
                }

                // Loads all matching rows in pages of 500. With 1200 rows the pages hold 500, 500
                // and 200, and the short last page ends the loop; with exactly 1000 rows a fourth,
                // empty page ends it.
                var newParam = CommonMethod.BuildSearchParameters(500, conditions.ToArray());
                newParam.PageInfo.CurrentPage = 1;

                while (true)
                {
                    var results = _repo.GetByPage<v_inv_count_detail>(newParam).ToList();
                    rs.AddRange(results);

                    // 没有数据后 退出循环
                    if (results.Count < newParam.PageInfo.PageSize)
                    {
                        break;
                    }
                    newParam.PageInfo.CurrentPage++;
                }

                if (rs == null || !rs.Any())
                {
                    return new List<InvCountDetailQueryDTO>();
                }
                else
                {
                    // 获取库位
                    var locIds = rs.Select(n => n.LOC).Distinct().ToList();

                    // The stepping order is LOC_GROUP, then PK_LOGICAL_LOC, then LOC, taken from
                    // the location table for the locations that have details.
                    var locs = _repo.GetQueryableByQuery<location>(p => locIds.Contains(p.LOC)).OrderBy(p => p.LOC_GROUP).ThenBy(p => p.PK_LOGICAL_LOC).ThenBy(p => p.LOC).ToList();
                    List<string> locList = locs.Select(n => n.LOC).Distinct().ToList();

                    if (isNextLocPrioryOpenDetail)
                    {
                        // 调整下个库位的优先级（可开放的优先）
                        locList = AdjustLocPriory(rs, locList);
                    }

                    string curLoc = loc;
                    // 用于记录当前记录遍历到的起始位置
                    int firstLocIndex = locList.IndexOf(curLoc);
                    int checkedLocCount = 0;


                    List<v_inv_count_detail> firstLocRs = new List<v_inv_count_detail>();
                    while (true)
                    {
                        int indexLoc = locList.IndexOf(curLoc);

                        // DOWN wraps from the last location to the first. A curLoc missing from
                        // the list gives -1, which steps to index 0.
                        if (searchLocDirection == "DOWN")
                        {
                            if (locList.Count - 1 == indexLoc)
                            {
                                indexLoc = 0;
                            }
                            else
                            {
                                indexLoc = indexLoc + 1;
                            }
                        }
                        else if (searchLocDirection == "UP")
                        {
                            // UP wraps from the first location to the last. A curLoc missing from
                            // the list gives -1, and stepping up then starts at the last location.
                            if (indexLoc <= 0)
                            {
                                indexLoc = locList.Count - 1;
                            }
                            else
                            {
                                indexLoc = indexLoc - 1;
                            }
                        }
                        else
                        {
                            throw new BusinessException(C.R("货位方向参数有误，IS_NEXT只能是UP或者DOWN"));
                        }

                        // The caller's filters and page size are applied to this location's rows
                        // only, so at most PageSize rows come back.
                        var locId = locList[indexLoc];

                        // 根据分页查询条件过滤
                        firstLocRs = rs.Where(n => n.LOC == locList[indexLoc]).AsQueryable().Where(param.QueryModel).Take(param.PageInfo.PageSize).ToList();

                        checkedLocCount++;
                        // Stops at the first location with rows, on returning to the starting
                        // location, or after checking as many locations as the list holds.
                        // Example: list [A,B,C], loc C, DOWN: A and B are empty, so the third step
                        // lands on C and returns C's rows, even if empty.
                        if ((firstLocRs != null && firstLocRs.Any()) || indexLoc == firstLocIndex || checkedLocCount >= locList.Count)
                        {
                            break;
                        }

                        // 没有任何查询结果时，就继续切换库位查询，直到超出任务的范围
                        curLoc = locList[indexLoc];
                    }

                    // The result holds the rows of a single location, not the whole list.
                    return WmsAutoMapper.Mapper.Map(firstLocRs, new List<InvCountDetailQueryDTO>());
                }
            }
        }
        /// <summary>
        /// Moves locations where no detail has status New to the end of the list. Otherwise the
        /// list keeps its order, so locations that still have New details come up first.
        /// </summary>
        private List<string> AdjustLocPriory(List<v_inv_count_detail> details, List<string> locList)
        {
            // 调整下个库位的优先级（可开放的优先）
            var locGroup = details.GroupBy(n => n.LOC);
            List<string> noNewStatusLocIds = new List<string>();
            foreach (var g in locGroup)
            {
                if (!g.Any(n => n.INVCOUNT_STATUS_SC == InvCountStatus.New))
                {
                    noNewStatusLocIds.Add(g.Key);
                }
            }

            // 调整的前提:有一些库位明细非开放状态，但是其他库位明细有开放状态
            if (noNewStatusLocIds.Count > 0 && noNewStatusLocIds.Count != locList.Count)
            {
                // Example: list [A,B,C] where only B has no New detail gives [A,C,B]. If every
                // location or none lacks a New detail, the list comes back unchanged.
                List<string> locIdList = new List<string>(locList.Count);
                // 没有变化状态的定义为可开放的
                var excludeLocIds = noNewStatusLocIds.ToHashSet();
                locIdList.AddRange(locList.Where(n => !excludeLocIds.Contains(n)));
                locIdList.AddRange(noNewStatusLocIds);
                locList = locIdList;
            }
            return locList;
        }
        /// <summary>
        /// Runs a count of qty at the current location inside one database transaction, creating
        /// first-count details when none exist yet.
        /// </summary>
        public void ExecInvCount(decimal qty)
        {
            // The count record has to be loaded first, because the owner id and rule id read later
            // come from it.
            SetInvCount();
            CheckInvcountExist();
            List<inv_count_detail> details = new List<inv_count_detail>();
            if (_invcountDetailType == "FST")
            {
                var lambda = BuildInvcountDetailLambda();
                details = _repo.GetByQuery(lambda.GetExpression());
            }

            // Generating details and executing the count share this transaction, so a failure in
            // either undoes both.
            using var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // 第一次盘点，没有需要盘点的数据，需要根据盘点位生成明细
                if (!details.Any() && _invcountDetailType == "FST")
                {
                    // A first count (FST) with no matching details gets its details generated for
                    // the current location and scan before the count is executed.
                    _invInfoService.GenFirstCountDetail(
                        _invcountId,
                        _invCount.OWNER_ID,
                        _scanInfo,
                        _loc,
                        null,
                        true,
                        null
                    );
                }

                var result = _invInfoService.ExecInvCount(
                    _invcountId,
                    _invcountDetailType,
                    _loc,
                    qty,
                    _scanInfo,
                    0m,
                    null,
                    _invcountTaskId
                );



                // The service returns a result per row; the first one marked N supplies the error
                // message, and the throw rolls everything back.
                if (result.Any(n => n.IS_OK == "N"))
                {
                    throw new BusinessException(result.First(s => s.IS_OK == "N").ERROR_MSG);
                }

                // The unit of work is committed before the outer transaction, so its pending
                // changes are saved inside the transaction.
                _unitofWork.Commit(true);
                tran.Commit();
            }
            catch (Exception ex)
            {
                // Any failure is rolled back and rethrown as a BusinessException that carries only
                // the original message.
                tran.Rollback();
                throw new BusinessException(ex.Message);
            }
        }
        /// <summary>
        /// Stores the count looked up by _invcountId in _invCount, where the other methods read it.
        /// </summary>
        private void SetInvCount()
        {
            _invCount = _repo.GetByID<inv_count>(_invcountId);
        }
        /// <summary>
        /// Only a null id is checked; the message is formatted with that id.
        /// </summary>
        private void CheckInvcountExist()
        {
            if (_invcountId == null)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000095"), _invcountId));
            }
        }
        /// <summary>
        /// Lists stock for a first count (FST) that no existing count detail covers yet, sorted by
        /// location. Any other detail type gets an empty list.
        /// </summary>
        public List<InventoryDTO> RandomInvCountSerachNoExecInv(bool isNextLoc = false)
        {
            SetInvCount();
            List<InventoryDTO> rs = new List<InventoryDTO>();
            List<inv_count_detail> details = new List<inv_count_detail>();
            if (_invcountDetailType == "FST")
            {
                if (isNextLoc)
                {
                    // Clearing _loc widens the search beyond the current location. The field stays
                    // cleared for later calls on this instance.
                    _loc = string.Empty;
                }
                var lambda = BuildInvcountDetailLambda();
                details = _repo.GetByQuery(lambda.GetExpression());
                //  无明细参考巡检策略，生成理论明细
                var invs = _invInfoService.GetInventoryByInvcount(
                   _invcountId,
                  _invCount.OWNER_ID,
                  _scanInfo,
                  _loc
              );
                // With existing details, a stock row is kept only if no detail matches it under
                // the count rule's detail settings; without details, all stock for the count is
                // returned.
                if (details.Any())
                {
                    var invCountRuleDetails = _repo.GetByQuery<inv_count_rule_detail>(q => q.INVCOUNT_RULE_ID == _invCount.INVCOUNT_RULE_ID);
                    foreach (var inv in invs)
                    {
                        var predicate = BuildInvcountDetailLambdaFrom(invCountRuleDetails, inv);
                        if (details.AsQueryable().FirstOrDefault(predicate.GetExpression()) == null)
                        {
                            rs.Add(inv);
                        }
                    }
                }
                else
                {
                    rs = invs;
                }

            }
            // Sorted by LOC so the caller can walk the results location by location.
            var result = rs.OrderBy(n => n.LOC).ToList();
            return result;
        }
        #endregion
    }

}
