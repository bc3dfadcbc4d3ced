/*
 * Builds the inventory-count task list for the logged-in user and orders it. SearchInvCountTask
 * reads inv_count_detail rows page by page until it gets a short page. InvcountDetailGroupTaskId
 * then groups the rows by count and by task. It loads the related counts, rules, locations, areas
 * and users in batches and emits one InvCountQueryDTOEX per task. The two sort helpers reorder
 * such lists by how each task's assignee relates to LoginUser, and AppendToList and
 * SortInvCountTask order the items inside each bucket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Utility;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Export;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// Puts unassigned tasks first, then tasks assigned to the current user, then tasks
        /// assigned to others. The three filters are disjoint and cover every item, so nothing is
        /// dropped or duplicated. Null or empty input returns an empty list.
        /// </summary>
        private List<InvCountQueryDTOEX> SortInvCountQueryDtoEx(List<InvCountQueryDTOEX> invCountDtoExList)
        {
            var result = new List<InvCountQueryDTOEX>();
            if (invCountDtoExList== null || !invCountDtoExList.Any())
            {
                return result;
            }
            var invcountList1 = invCountDtoExList.Where(p => string.IsNullOrEmpty(p.ASSIGN_BY)).ToList();
            AppendToList(invcountList1,result);
            var invcountList2 = invCountDtoExList.Where(p =>!string.IsNullOrEmpty(p.ASSIGN_BY)&& p.ASSIGN_BY==LoginUser.UserID).ToList();
            AppendToList(invcountList2,result);
            var invcountList3= invCountDtoExList.Where(p =>!string.IsNullOrEmpty(p.ASSIGN_BY)&& p.ASSIGN_BY!=LoginUser.UserID).ToList();
            AppendToList(invcountList3,result);
            return result;
        }
        
        
        
        /// <summary>
        /// Puts the current user's in-counting and recounting tasks first, then their new tasks,
        /// then unassigned tasks, then their counted and recounted tasks. Tasks assigned to other
        /// users, and the current user's tasks in any other status, match no filter and are left
        /// out of the result.
        /// </summary>
        private List<InvCountQueryDTOEX> SortInvCountQueryDtoEx2(List<InvCountQueryDTOEX> invCountDtoExList)
        {
            var result = new List<InvCountQueryDTOEX>();
            if (invCountDtoExList== null || !invCountDtoExList.Any())
            {
                return result;
            }
            result.AddRange(SortInvCountTask(invCountDtoExList.Where(p=>p.ASSIGN_BY==LoginUser.UserID&&new List<int>(){InvCountStatus.InCounting,InvCountStatus.InRecounting}.Contains(p.INVCOUNT_STATUS_SC))));
            result.AddRange(SortInvCountTask(invCountDtoExList.Where(p=>p.ASSIGN_BY==LoginUser.UserID&&p.INVCOUNT_STATUS_SC==InvCountStatus.New)));
            result.AddRange(SortInvCountTask(invCountDtoExList.Where(p=>string.IsNullOrEmpty(p.ASSIGN_BY))));
            result.AddRange(SortInvCountTask(invCountDtoExList.Where(p =>p.ASSIGN_BY==LoginUser.UserID&&new List<int>(){InvCountStatus.Counted,InvCountStatus.Recounted}.Contains(p.INVCOUNT_STATUS_SC))));
            return result;
        }

        /// <summary>
        /// An empty or null source adds nothing. Otherwise the source is sorted by count, area,
        /// zone and start location, then appended after whatever toList already holds.
        /// </summary>
        private void AppendToList(List<InvCountQueryDTOEX> fromList,List<InvCountQueryDTOEX> toList)
        {
            if (fromList==null||!fromList.Any())
            {
                return;
            }
            toList.AddRange(fromList.OrderBy(p=>p.INVCOUNT_ID).ThenBy(p=>p.AREA_ID).ThenBy(p=>p.ZONE_ID).ThenBy(p=>p.FROM_LOC).ToList());
        }

        private IEnumerable<InvCountQueryDTOEX> SortInvCountTask(IEnumerable<InvCountQueryDTOEX> tasks)
        {
            // The ordering is deferred and runs only when the caller's AddRange enumerates it.
            return tasks.OrderBy(n=>n.TASK_ASSIGN_PRIOR).ThenBy(n=>n.AREA_GAIN_SEQ).ThenBy(p=>p.AREA_ID).ThenBy(p=>p.ZONE_ID).ThenBy(p=>p.FROM_LOC);
        }


        public List<InvCountQueryDTOEX> SearchInvCountTask(SearchParameters queryParameters)
        {
            // A page shorter than pageSize marks the end of the data. With pageSize 50 and 112
            // rows, pages of 50, 50 and 12 come back in three calls. If the total is an exact
            // multiple of pageSize, one extra call returns 0 rows and ends the loop.
            int pageSize = queryParameters.PageInfo.PageSize;
            
            var invcountDetailList = new List<inv_count_detail>();
            while (true)
            {
                var tempInvcountDetailList = _repo.GetByPage<inv_count_detail>(queryParameters, string.Empty, false).ToList();
                invcountDetailList.AddRange(tempInvcountDetailList);
                if (tempInvcountDetailList.Count<pageSize)
                {
                    break;
                }
                // This changes the caller's queryParameters, so CurrentPage stays advanced after
                // the method returns.
                queryParameters.PageInfo.CurrentPage +=1;
            }
            
            return InvcountDetailGroupTaskId(invcountDetailList);
        }
        private List<InvCountQueryDTOEX> InvcountDetailGroupTaskId(List<inv_count_detail> invcountDetails)
        {
            var invCountDtoExList = new List<InvCountQueryDTOEX>();
            
            // Counts, rules, locations, areas and users are each fetched once for all the detail
            // rows, rather than once per task.
            var invcountIds = invcountDetails.Select(n => n.INVCOUNT_ID).Distinct().ToList();
            var invCountList = WmsAutoMapper.Mapper.Map<List<inv_count>, List<InvCountEditDTO>>(_repo.GetByQuery<inv_count>(n => invcountIds.Contains(n.INVCOUNT_ID), true, false), new List<InvCountEditDTO>());
            var invCountRuleIds = invCountList.Select(p => p.INVCOUNT_RULE_ID).Distinct().ToList();
            var invCountRuleList = _repo.GetByQuery<inv_count_rule>(p=>invCountRuleIds.Contains(p.INVCOUNT_RULE_ID), true, false);
            var locIds = invcountDetails.Select(p => p.LOC).Distinct().ToList();
            var locList = _repo.GetByQuery<location>(p=>locIds.Contains(p.LOC), true, false);
            var zoneIds = locList.Select(p => p.ZONE_ID).Distinct().ToList();
            var areaList = _repo.GetByQuery<area_detail>(p => zoneIds.Contains(p.ZONE_ID), true, false);
            
            var assignByUsers = invcountDetails.Select(p => p.ASSIGN_BY).Distinct().ToList();
            var userList = GetUserInfoList(assignByUsers);
            foreach (var invcountItem in invcountDetails.GroupBy(n => n.INVCOUNT_ID))
            {
                // First throws if a detail row's INVCOUNT_ID has no matching inv_count record.
                var currentInvCount=invCountList.First(n => n.INVCOUNT_ID == invcountItem.Key);
                foreach (var taskItem in invcountItem.GroupBy(n=>n.INVCOUNT_TASK_ID))
                {
                    var statusList = taskItem.Select(n => n.INVCOUNT_STATUS_SC).Distinct().ToList();
                    int status;
                    // If every detail row of the task shares one status, that status is used.
                    // Otherwise the status is the highest one minus 5, so statuses 20 and 30 give
                    // 25.
                    if (statusList.Count== 1)
                    {
                        status = statusList.First();
                    }
                    else
                    {
                        status=statusList.Max(n=>n)-5;
                    }
                    var invCountDtoEx = new InvCountQueryDTOEX();
                    invCountDtoEx.Extend(currentInvCount);
                    // The assignee, the assign date and, further down, the start location are all
                    // taken from the task's first detail row.
                    invCountDtoEx.ASSIGN_BY = taskItem.First().ASSIGN_BY;
                    invCountDtoEx.ASSIGN_DATE = taskItem.First().ASSIGN_DATE;
                    invCountDtoEx.INVCOUNT_ID = currentInvCount.INVCOUNT_ID;
                    invCountDtoEx.INVCOUNT_TASK_ID = taskItem.Key;
                    invCountDtoEx.INVCOUNT_MODE_SC = currentInvCount.INVCOUNT_MODE_SC;
                    invCountDtoEx.INVCOUNT_MODE_CODE = _invcountMode.GetDetailName(currentInvCount.INVCOUNT_MODE_SC);
                    invCountDtoEx.INVCOUNT_RULE_ID = currentInvCount.INVCOUNT_RULE_ID;
                    invCountDtoEx.INVCOUNT_STATUS_SC = status;
                    invCountDtoEx.INVCOUNT_STATUS_DESCR = _InvcountStatus.GetDetailName(status.ToString());
                    // The label comes from the service field _invcountDetailType, not from the
                    // count record, so every task built in one call gets the same type label.
                    invCountDtoEx.INVCOUNT_TYPE_CODE = _invcountDetailType == "FST"? C.R("CustomsDeclaration_000090") : C.R("CustomsDeclaration_000091");
                    invCountDtoEx.INVCOUNT_TYPE_SC = currentInvCount.INVCOUNT_TYPE_SC;
                    invCountDtoEx.INVCOUNT_DATE = currentInvCount.INVCOUNT_DATE;
                    invCountDtoEx.OWNER_ID = currentInvCount.OWNER_ID;
                    invCountDtoEx.TASK_GENERATION_DIMENSION = invCountRuleList.FirstOrDefault(p => p.INVCOUNT_RULE_ID == currentInvCount.INVCOUNT_RULE_ID)?.TASK_GENERATION_DIMENSION;
                    // If the location is not found, ZONE_ID is null. AREA_ID then comes from the
                    // first area_detail whose ZONE_ID is also null, or is null if there is none.
                    var locModel = locList.FirstOrDefault(p => p.LOC == taskItem.First().LOC);
                    invCountDtoEx.ZONE_ID = locModel?.ZONE_ID;
                    invCountDtoEx.AREA_ID = areaList.FirstOrDefault(p => p.ZONE_ID == locModel?.ZONE_ID)?.AREA_ID;
                    // ASSIGN_NAME stays null when the task is unassigned or the user is not in the
                    // fetched list.
                    invCountDtoEx.ASSIGN_NAME = userList.FirstOrDefault(p => p.UserID == invCountDtoEx.ASSIGN_BY)?.UserName;
                    invCountDtoEx.FROM_LOC = taskItem.First().LOC;
                    invCountDtoExList.Add(invCountDtoEx);
                }
            }
            return invCountDtoExList;
        }
      
    }
}
