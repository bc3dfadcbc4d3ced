/*
 * Lists the inventory-count tasks the current user may work on, one entry per count task, for
 * either the first count or the recount phase. GetInvCountTaskByUser first selects open count
 * headers. When no assignment rule is configured, it takes all tasks of those headers directly.
 * Otherwise it narrows the tasks through owner authority and user licence queries, and records for
 * each task the first view row and the licence rule that matched it. The loaded detail rows are
 * stored in the shared field _canInvCountTaskDatas, then grouped into DTOs and sorted;
 * InvcountDetailGroupTaskId2 builds one DTO per task from header, rule and licence data.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DasProxy.IProxy;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Identity;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.UserAuthority;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.UserLisence;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService : IZaldafenService, IAppService
    {
        /// <summary>
        /// Returns an empty list when no header matches, or when an assignment rule exists but the
        /// licence manager is switched off.
        /// </summary>
        public List<InvCountQueryDTOEX> GetInvCountTaskByUser()
        {
            var invCountStatusNo = new List<int>
        {
            InvCountStatus.Confirmed,
            InvCountStatus.Closed
        };
            var invCountStatus = new List<int>();
            // "FST" selects the first-count statuses New through Counted, and any other value
            // selects the recount statuses; the same _invcountDetailType value also filters detail
            // rows by INVCOUNT_DETAIL_TYPE further down.
            if (_invcountDetailType == "FST")
            {
                invCountStatus.AddRange(new List<int>
            {
                InvCountStatus.New,
                InvCountStatus.CReleased,
                InvCountStatus.InCounting,
                InvCountStatus.Counted
            });
            }
            else
            {
                invCountStatus.AddRange(new List<int>
            {
                InvCountStatus.RCReleased,
                InvCountStatus.InRecounting,
                InvCountStatus.Recounted
            });
            }

            var q = _repo.GetQueryableByQuery<inv_count>(n => !invCountStatusNo.Contains(n.INVCOUNT_STATUS_SC) && invCountStatus.Contains(n.INVCOUNT_STATUS_SC)).AsNoTracking();
            // RandomCount counts never appear in this list; when _invcountId is set, the result is
            // limited to that single count.
            q = q.Where(p => p.INVCOUNT_TYPE_SC != "RandomCount");
            if (!string.IsNullOrEmpty(_invcountId))
            {
                q = q.Where(p => p.INVCOUNT_ID == _invcountId);
            }

            // Headers are materialised here because both branches need their ids, and the rule
            // branch also passes them on for mode, date, owner and rule data.
            var data = q.ToList();
            var invcountIds = data.Select(n => n.INVCOUNT_ID).ToList();
            if (!invcountIds.Any())
            {
                return new List<InvCountQueryDTOEX>();
            }

            var result = new List<InvCountQueryDTOEX>();

            // Without an assignment rule, every task of the selected counts is returned regardless
            // of user licence; detail rows without a task id are left out since grouping is by
            // task id.
            if (!_hasTaskAssignRule)
            {
                _canInvCountTaskDatas = _repo.GetByQuery<inv_count_detail>(q => invcountIds.Contains(q.INVCOUNT_ID) && !invCountStatusNo.Contains(q.INVCOUNT_STATUS_SC) && q.INVCOUNT_DETAIL_TYPE == _invcountDetailType && !string.IsNullOrEmpty(q.INVCOUNT_TASK_ID));
                result = InvcountDetailGroupTaskId(_canInvCountTaskDatas);

                return SortInvCountQueryDtoEx2(result);
            }


            // 获取符合用户权限的所有盘点任务
            var taskQ = _repo.GetQueryableByQuery<v_inv_count_detail_by_user>(q => invcountIds.Contains(q.INVCOUNT_ID) && !invCountStatusNo.Contains(q.INVCOUNT_STATUS_SC) && q.INVCOUNT_DETAIL_TYPE == _invcountDetailType && !string.IsNullOrEmpty(q.INVCOUNT_TASK_ID));
            var taskQueryList = new List<IQueryable<v_inv_count_detail_by_user>>();

            var userLisenseManager = _unity.Resolve<UserLisenseManager>();
            // The licence check comes after the header query, so a disabled licence manager yields
            // nothing even when open counts exist.
            if (!userLisenseManager.IsTurnOn)
            {
                return new List<InvCountQueryDTOEX>();
            }

            // Owner authority narrows taskQ before it is split, so every licence query below
            // inherits the owner filter.
            if (IsUseUserAuth)
            {
                var userAuthorityManager = _unity.Resolve<UserAuthorityManager>();
                userAuthorityManager.AddOwnerAuthority();
                taskQ = userAuthorityManager.Append(taskQ);
            }


            // With a licence option, the manager turns taskQ into one or more queries by count
            // area and zone; without it, the single query is used and GetAssignRule is asked for
            // that query alone.
            if (UserLisenseOption != null)
            {
                userLisenseManager.NoLocConvert().Init(UserLisenseOption.Type);
                userLisenseManager.Init("COUNT", "AREA", "ZONE");
                userLisenseManager.CheckUserLisence();
                userLisenseManager.SetCheckUserAreaAuth();
                taskQueryList.AddRange(userLisenseManager.AppendByQuery(taskQ));
            }
            else
            {
                taskQueryList.Add(taskQ);
            }


            var isCheckRuleTaskIds = new List<string>();
            var taskByUserMap = new Dictionary<string, Tuple<v_inv_count_detail_by_user, LisenceRuleData>>();

            // Queries are read in the order returned, and a task id matched by several of them
            // keeps only the first query's row and rule, because ids already in isCheckRuleTaskIds
            // are removed first. This also keeps Dictionary.Add from meeting a duplicate key.
            // Example: query A yields T1 and T2 and query B yields T2 and T3, so the map holds T1
            // and T2 from A and T3 from B.
            foreach (var item in taskQueryList)
            {
                var taskDatas = item.ToList();
                if (taskDatas.Any())
                {
                    var rule = userLisenseManager.GetAssignRule(item);
                    var _taskIds = taskDatas.Select(s => s.INVCOUNT_TASK_ID).Distinct().Except(isCheckRuleTaskIds).ToList();
                    foreach (var taskId in _taskIds)
                    {
                        taskByUserMap.Add(taskId, new Tuple<v_inv_count_detail_by_user, LisenceRuleData>(taskDatas.First(n => n.INVCOUNT_TASK_ID == taskId), rule));
                    }

                    isCheckRuleTaskIds.AddRange(_taskIds);
                }
            }


            // Detail rows are loaded by task id alone, so every row of a permitted task is
            // grouped, not only the rows the view returned.
            _canInvCountTaskDatas = _repo.GetByQuery<inv_count_detail>(q => isCheckRuleTaskIds.Contains(q.INVCOUNT_TASK_ID));
            result = InvcountDetailGroupTaskId2(data, _canInvCountTaskDatas, taskByUserMap);

            return SortInvCountQueryDtoEx2(result);
        }

        /// <summary>
        /// Each detail group must have an entry in taskByUserMap; this holds when the details were
        /// loaded by the map's keys, as in the caller above.
        /// </summary>
        private List<InvCountQueryDTOEX> InvcountDetailGroupTaskId2(List<inv_count> invCounts, List<inv_count_detail> invcountDetails, Dictionary<string, Tuple<v_inv_count_detail_by_user, LisenceRuleData>> taskByUserMap)
        {
            var invCountRuleIds = invCounts.Select(p => p.INVCOUNT_RULE_ID).Distinct().ToList();
            var ruleDatas = _repo.GetByQuery<inv_count_rule>(p => invCountRuleIds.Contains(p.INVCOUNT_RULE_ID));
            var result = new List<InvCountQueryDTOEX>();
            // The "SYS-10189" switch decides whether LPN ids and pallet positions replace the
            // start location below.
            var isLPN_ID = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10189", null, false);
            foreach (var invcountItem in invcountDetails.GroupBy(n => n.INVCOUNT_ID))
            {
                var currentInvCount = invCounts.First(n => n.INVCOUNT_ID == invcountItem.Key);

                foreach (var item in invcountItem.GroupBy(n => n.INVCOUNT_TASK_ID))
                {
                    var taskByUser = taskByUserMap[item.Key];
                    var ruleData = taskByUser.Item1;
                    var ruleLicenses = taskByUser.Item2;

                    // A task's status comes from its rows: a single distinct value is used as is,
                    // while several give the largest minus 5, e.g. rows at 20 and 30 give 25. The
                    // starting 10 is always overwritten since a group has at least one row.
                    var invCount_StatusSc_s = item.Select(n => n.INVCOUNT_STATUS_SC).Distinct().ToList();
                    var invCount_StatusSc = 10;
                    if (invCount_StatusSc_s.Count == 1)
                    {
                        invCount_StatusSc = invCount_StatusSc_s.First();
                    }
                    else
                    {
                        invCount_StatusSc = invCount_StatusSc_s.Max(n => n) - 5;
                    }

                    // AREA_GAIN_SEQ from the first view row and TASK_ASSIGN_PRIOR from the licence
                    // rule turn null, zero or negative into 9999, e.g. null gives 9999 while 3
                    // stays 3. TASK_GENERATION_DIMENSION is null when the count's rule row is not
                    // found, and ASSIGN_BY and ASSIGN_DATE come from the group's first row.
                    var dataDto = new InvCountQueryDTOEX
                    {
                        ASSIGN_BY = item.First().ASSIGN_BY,
                        ASSIGN_DATE = item.First().ASSIGN_DATE,
                        INVCOUNT_ID = currentInvCount.INVCOUNT_ID,
                        INVCOUNT_TASK_ID = item.Key,
                        INVCOUNT_MODE_SC = currentInvCount.INVCOUNT_MODE_SC,
                        INVCOUNT_MODE_CODE = _invcountMode.GetDetailName(currentInvCount.INVCOUNT_MODE_SC),
                        INVCOUNT_RULE_ID = currentInvCount.INVCOUNT_RULE_ID,
                        INVCOUNT_STATUS_SC = invCount_StatusSc,
                        INVCOUNT_STATUS_DESCR = _InvcountStatus.GetDetailName(invCount_StatusSc.ToString()),
                        INVCOUNT_TYPE_CODE = _invcountDetailType == "FST" ? C.R("CustomsDeclaration_000090") : C.R("CustomsDeclaration_000091"),
                        INVCOUNT_TYPE_SC = currentInvCount.INVCOUNT_TYPE_SC,
                        INVCOUNT_DATE = currentInvCount.INVCOUNT_DATE,
                        OWNER_ID = currentInvCount.OWNER_ID,
                        TASK_GENERATION_DIMENSION = ruleDatas.FirstOrDefault(p => p.INVCOUNT_RULE_ID == currentInvCount.INVCOUNT_RULE_ID)?.TASK_GENERATION_DIMENSION,
                        TASK_ASSIGN_RULE_ID = ruleLicenses.RULE_ID,
                        AREA_GAIN_SEQ = ruleData.AREA_GAIN_SEQ.GetValueOrDefault() <= 0 ? 9999 : ruleData.AREA_GAIN_SEQ.GetValueOrDefault(),
                        TASK_ASSIGN_PRIOR = ruleLicenses.TASK_ASSIGN_PRIOR.GetValueOrDefault() <= 0 ? 9999 : ruleLicenses.TASK_ASSIGN_PRIOR.GetValueOrDefault(),
                        ZONE_ID = ruleData.ZONE_ID,
                        AREA_ID = ruleData.AREA_ID,
                    };




                    // The displayed assignee name is the logged-in user's name whenever ASSIGN_BY
                    // is non-empty, whatever ASSIGN_BY holds.
                    if (!string.IsNullOrEmpty(dataDto.ASSIGN_BY))
                    {
                        dataDto.ASSIGN_NAME = LoginUser.UserName;
                    }

                    // 移动的盘点顺序
                    dataDto.FROM_LOC = item.First().LOC;

                    // 判断是否有显示LPN_ID
                    if (isLPN_ID)
                    {
                        // Blank or whitespace LPN ids are ignored; if none remain, LPN_ID stays
                        // unset and FROM_LOC keeps the first row's LOC.
                        var lpnIds = item.Where(x => !string.IsNullOrWhiteSpace(x.LPN_ID.GetRealString())).Select(x => x.LPN_ID).Distinct();
                        if (lpnIds.Any())
                        {
                            // Only non-empty pallet positions are kept; if the LPNs have none,
                            // FROM_LOC becomes an empty string while LPN_ID still lists the ids.
                            var pallet_position = _repo.GetQueryableByQuery<lpn>(x => lpnIds.Contains(x.LPN_ID) && x.PALLET_POSITION != null && x.PALLET_POSITION != string.Empty).Select(x => x.PALLET_POSITION).Distinct().ToList();
                            dataDto.LPN_ID = string.Join(",", lpnIds);
                            dataDto.FROM_LOC = string.Join(",", pallet_position);
                        }
                    }

                    result.Add(dataDto);
                }
            }

            return result;
        }
    
    }
}
