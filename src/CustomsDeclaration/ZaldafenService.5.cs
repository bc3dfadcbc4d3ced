/*
 * Turns inventory count detail lines into one row per count task and orders those rows for the
 * logged-in user's work list. Header, rule, location, area and user data are each fetched in one
 * batch, then matched to the rows in memory. Setter methods store task context in instance fields
 * that later calls read. For example, SetInvcountTaskParam should run before rows are built,
 * because the row type label depends on _invcountDetailType. The file also adds a UDF-based
 * shipping order filter to the shared conditions and drops receipts that have no open putaway
 * work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using System.Linq.Expressions;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService : IZaldafenService, IAppService
    {
        /// <summary>
        /// Groups details by INVCOUNT_ID and then by INVCOUNT_TASK_ID, producing one row per task.
        /// The header lookup uses First, so it throws if a detail's INVCOUNT_ID has no inv_count
        /// record.
        /// </summary>
        private List<InvCountQueryDTOEX> InvcountDetailGroupTaskId(List<inv_count_detail> invcountDetails)
        {
            List<InvCountQueryDTOEX> result = new List<InvCountQueryDTOEX>();
            List<string> invcountIds = invcountDetails.Select(n => n.INVCOUNT_ID).Distinct().ToList();
            // Each related table is queried once, using Contains over distinct id lists. The loops
            // below only search these in-memory lists.
            List<InvCountEditDTO> invCounts = WmsAutoMapper.Mapper.Map(_repo.GetByQuery<inv_count>(n => invcountIds.Contains(n.INVCOUNT_ID)).ToList(), new List<InvCountEditDTO>());

            List<string> invCountRuleIds = invCounts.Select(p => p.INVCOUNT_RULE_ID).Distinct().ToList();
            List<inv_count_rule> invCountRules = _repo.GetByQuery<inv_count_rule>(p => invCountRuleIds.Contains(p.INVCOUNT_RULE_ID)).ToList();
            List<string> locIds = invcountDetails.Select(p => p.LOC).Distinct().ToList();
            List<location> locations = _repo.GetByQuery<location>(p => locIds.Contains(p.LOC)).ToList();
            List<string> zoneIds = locations.Select(p => p.ZONE_ID).Distinct().ToList();
            List<area_detail> areaDetails = _repo.GetByQuery<area_detail>(p => zoneIds.Contains(p.ZONE_ID)).ToList();

            // ASSIGN_BY values are passed into the user search as they are, including empty ones
            // from unassigned details.
            List<string> userIds = invcountDetails.Select(p => p.ASSIGN_BY).Distinct().ToList();
            List<DTOQueryUserInfo> userInfos = GetUserInfoList(userIds);

            foreach (var invcountItem in invcountDetails.GroupBy(n => n.INVCOUNT_ID))
            {
                var currentInvCount = invCounts.First(n => n.INVCOUNT_ID == invcountItem.Key);
                foreach (var taskItem in invcountItem.GroupBy(n => n.INVCOUNT_TASK_ID))
                {
                    // A task group always holds at least one detail, so this list is never empty
                    // and the initial 10 below is always overwritten.
                    var invcountStatus = taskItem.Select(n => n.INVCOUNT_STATUS_SC).Distinct().ToList();
                    int status = 10;
                    if (invcountStatus.Count == 1)
                    {
                        status = invcountStatus.First();
                    }
                    else
                    {
                        // Mixed statuses are converted through the 5-step offset named in the
                        // existing comment. For example, details with statuses 20 and 30 give 30 -
                        // 5 = 25.
                        status = invcountStatus.Max(n => (int)n) - 5; //枚举类型InvCountTaskStatus与InvCountStatus枚举类型值相差5,这里所说状态最小状态
                    }

                    // Assignee, assign date, FROM_LOC, zone and area all come from the task's
                    // first detail and stand for the whole task. Zone, area and name become null
                    // when no location or user matches. The type label depends on the service-wide
                    // _invcountDetailType, not on the row: "FST" gives CustomsDeclaration_000090
                    // and any other value gives CustomsDeclaration_000091.
                    InvCountQueryDTOEX invCountDtoEx = new InvCountQueryDTOEX()
                    {
                        ASSIGN_BY = taskItem.First().ASSIGN_BY,
                        ASSIGN_DATE = taskItem.First().ASSIGN_DATE,
                        INVCOUNT_ID = currentInvCount.INVCOUNT_ID,
                        INVCOUNT_TASK_ID = taskItem.Key,
                        INVCOUNT_MODE_SC = currentInvCount.INVCOUNT_MODE_SC,
                        INVCOUNT_MODE_CODE = _invcountMode.GetDetailName(currentInvCount.INVCOUNT_MODE_SC),
                        INVCOUNT_RULE_ID = currentInvCount.INVCOUNT_RULE_ID,
                        INVCOUNT_STATUS_SC = status,
                        INVCOUNT_STATUS_DESCR = _InvcountStatus.GetDetailName(status.ToString()),
                        INVCOUNT_TYPE_CODE = _invcountDetailType == "FST" ? C.R("CustomsDeclaration_000090") : C.R("CustomsDeclaration_000091"),
                        INVCOUNT_TYPE_SC = currentInvCount.INVCOUNT_TYPE_SC,
                        INVCOUNT_DATE = currentInvCount.INVCOUNT_DATE,
                        OWNER_ID = currentInvCount.OWNER_ID,
                        TASK_GENERATION_DIMENSION = invCountRules.FirstOrDefault(p => p.INVCOUNT_RULE_ID == currentInvCount.INVCOUNT_RULE_ID)?.TASK_GENERATION_DIMENSION,
                        ZONE_ID = locations.FirstOrDefault(p => p.LOC == taskItem.First().LOC)?.ZONE_ID,
                        AREA_ID = areaDetails.FirstOrDefault(p => p.ZONE_ID == locations.FirstOrDefault(t => t.LOC == taskItem.First().LOC)?.ZONE_ID)?.AREA_ID,
                        ASSIGN_NAME = userInfos.FirstOrDefault(p => p.UserID == taskItem.First().ASSIGN_BY)?.UserName,
                        FROM_LOC = taskItem.First().LOC
                    };

                    result.Add(invCountDtoEx);
                }
            }
            return result;
        }

        /// <summary>
        /// Asks the role management client for active users ("Y") whose UserID is in the list and
        /// whose TTID equals the logged-in user's.
        /// </summary>
        private List<DTOQueryUserInfo> GetUserInfoList(List<string> userIdList)
        {
            List<ConditionItem> conditions = new List<ConditionItem>();
            conditions.Add(new ConditionItem()
            {
                Field = "UserID",
                Method = QueryMethod.Include,
                Value = userIdList.ToArray()
            });
            conditions.Add(new ConditionItem()
            {
                Field = "TTID",
                Method = QueryMethod.Equal,
                Value = LoginUser.TTID
            });
            conditions.Add(new ConditionItem()
            {
                Field = "IsActive",
                Method = QueryMethod.Equal,
                Value = "Y"
            });
            // The page size of 9999 caps how many users one call can return.
            var parameters = CommonMethod.BuildSearchParameters(9999, conditions.ToArray());
            return SCMRoleManageClinet.GetInstance().SeachPageEntity(parameters);
        }

        /// <summary>
        /// Concatenates four buckets in this order: own tasks in counting or recounting, own new
        /// tasks, unassigned tasks, then own counted or recounted tasks. Rows assigned to other
        /// users, and own rows in any other status, are left out. Null or empty input returns an
        /// empty list.
        /// </summary>
        private List<InvCountQueryDTOEX> SortInvCountQueryDtoEx2(List<InvCountQueryDTOEX> invCountDtoExList)
        {
            List<InvCountQueryDTOEX> result = new List<InvCountQueryDTOEX>();

            if (invCountDtoExList == null || !invCountDtoExList.Any())
            {
                return result;
            }
            result.AddRange(SortInvCountTask(invCountDtoExList.Where(p => p.ASSIGN_BY == LoginUser.UserID && new List<int>() { InvCountStatus.InCounting, InvCountStatus.InRecounting }.Contains(p.INVCOUNT_STATUS_SC))));
            result.AddRange(SortInvCountTask(invCountDtoExList.Where(p => p.ASSIGN_BY == LoginUser.UserID && p.INVCOUNT_STATUS_SC == InvCountStatus.New)));
            result.AddRange(SortInvCountTask(invCountDtoExList.Where(p => string.IsNullOrEmpty(p.ASSIGN_BY))));
            result.AddRange(SortInvCountTask(invCountDtoExList.Where(p => p.ASSIGN_BY == LoginUser.UserID && new List<int>() { InvCountStatus.Counted, InvCountStatus.Recounted }.Contains(p.INVCOUNT_STATUS_SC))));
            return result;
        }
        private IEnumerable<InvCountQueryDTOEX> SortInvCountTask(IEnumerable<InvCountQueryDTOEX> tasks)
        {
            // Sort order is assignment priority, then area gain sequence, area, zone and source
            // location. Each bucket is sorted on its own, so the bucket order is kept.
            return tasks.OrderBy(n => n.TASK_ASSIGN_PRIOR).ThenBy(n => n.AREA_GAIN_SEQ).ThenBy(p => p.AREA_ID).ThenBy(p => p.ZONE_ID).ThenBy(p => p.FROM_LOC);
        }

        /// <summary>
        /// The parameter defaults to false, so calling with no argument clears the flag.
        /// </summary>
        public void SetNewTask(bool newbol = false)
        {
            _isTasking = newbol;
        }

        /// <summary>
        /// Sets the detail type read when rows are labelled and the count id kept for later calls.
        /// </summary>
        public void SetInvcountTaskParam(string invcountDetailType, string invcountId)
        {
            this._invcountDetailType = invcountDetailType;
            this._invcountId = invcountId;
        }

        public void SetHasTaskAssignRule(bool hasTaskAssignRule)
        {
            this._hasTaskAssignRule = hasTaskAssignRule;
        }

        public void SetUdfSetting(UDFSettingDTO udfSetting)
        {
            this._udfSetting = udfSetting;
        }

        /// <summary>
        /// Does nothing when no UDF setting is stored. Otherwise it narrows the shared conditions
        /// to the given orders whose shipping detail UDF values match the setting.
        /// </summary>
        private void FullCondition(List<string> orderIds)
        {
            if (this._udfSetting != null)
            {
                var condition = new shipping_detail_udf();
                // Copies the setting onto a shipping_detail_udf instance, using the "SOD_" prefix
                // for member matching.
                SCM.WMS7.DTO.AutoMapper.Extend(condition, this._udfSetting, "SOD_");

                // LINE_ID is excluded so that only the UDF values filter the rows.
                var queryModel = CommonMethod.BuildConditionItems(condition, new List<string>() { "LINE_ID" });
                // Keeps only the given orderIds whose UDF rows match, de-duplicated. If none
                // match, the Include condition below receives an empty list.
                var lstIds = _repo.GetQueryableByQuery<shipping_detail_udf>(o => orderIds.Contains(o.SHIPPING_ORDER_ID)).Where(queryModel, "")
                  .Select(n => new { n.SHIPPING_ORDER_ID }).Distinct().Select(n => n.SHIPPING_ORDER_ID).ToList();

                // Creates the shared QueryModel on demand so the condition can always be appended.
                if (conditions == null)
                {
                    conditions = new QueryModel();
                }
                conditions.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.Include, lstIds));
            }
        }

        /// <summary>
        /// Removes, in place, every receipt that has no putaway detail in New or Processing status.
        /// </summary>
        public void FilterNoPutawayDetail(List<VReceiptListQueryDTO> receiptListQueryDTO)
        {
            var receiptId = receiptListQueryDTO.Select(x => x.RECEIPT_ID).ToList();
            var putawayStatus = new List<int>() { PutawayStatus.New, PutawayStatus.Processing };
            // Loads the open putaway details for all receipts in one query. Each receipt is then
            // checked against this list in memory.
            var pataway = _repo.GetByQuery<putaway_detail>(x => receiptId.Contains(x.RECEIPT_ID) && putawayStatus.Contains(x.PT_STATUS_SC));
            receiptListQueryDTO.RemoveAll(d => pataway.FindAll(p => p.RECEIPT_ID == d.RECEIPT_ID).Count == 0);
        }
    }
}
