/*
 * Assigns inventory-count tasks to devices and lists the count tasks open to the current user. The
 * batch path starts with SetDatas, then BatchExceute groups the rows by count order. For each
 * order it re-primes the shared relatedData cache, validates the order and its details, stamps the
 * unsent details with the input values and assignee, and checks that every location has a passage
 * with a put-down port before the device tasks are generated. GetInvCountTaskByUser narrows count
 * headers and the per-user detail view by status, type, id, LPN and licence rules. It then turns
 * the matching details into one row per task (or per task and LPN) and orders them into bucket
 * groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.UserLisence;
using SCM.WMS7.Service.Common.UserAuthority;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.CommonModels;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.torsalio
{
    public partial class torsalioInvCountService : AppServiceBase
    {
        /// <summary>
        /// Takes the repository and both caches from the work context, so they share its scope with
        /// the unit of work passed to the base class.
        /// </summary>
        public torsalioInvCountService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            repo = unity.Resolve<CrudRepositoryBase>();
            relatedData = unity.Resolve<CacheInvCountRelatedData>();
            cacheLocData = unity.Resolve<CacheLocationData>();
        }

        /// <summary>
        /// Holds the order and details of the count order being processed; Init resets it and
        /// registers it again for each order.
        /// </summary>
        CacheInvCountRelatedData relatedData;

        /// <summary>
        /// Input rows from SetDatas; they may span several count orders, keyed by INVCOUNT_ID and
        /// INVCOUNT_TASK_ID.
        /// </summary>
        List<InvCountDetailEditDTO> datas;
        CrudRepositoryBase repo;
        CacheLocationData cacheLocData;
        /// <summary>
        /// Count order currently handled by BatchExceute; CheckExist and CheckStatus filter datas
        /// by it.
        /// </summary>
        string orderId;

        /// <summary>
        /// Read again on every access, so each use gets the login user current at that moment.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser => Utility.GetLoginUser();
        string deviceId;

        public void SetDeviceID(string deviceId)
        {
            this.deviceId = deviceId;
        }
        /// <summary>
        /// Must be called before BatchExceute, because every validation and update step reads these
        /// rows.
        /// </summary>
        public void SetDatas(List<InvCountDetailEditDTO> datas)
        {
            this.datas = datas;
        }

        /// <summary>
        /// 检查非零盘盘点信息是否存在
        /// </summary>
        void CheckExist()
        {
            // The order check runs first, so a missing header fails before any task ID is looked
            // up.
            relatedData.GetOrder().CheckExists(Tips.SYSTEM19, "");
            // Only rows of the current order are checked; each must match a cached detail by task
            // ID, otherwise the whole batch stops with the missing task ID in the message.
            foreach (var item in datas.Where(w => w.INVCOUNT_ID == orderId))
            {
                if (!relatedData.GetDetails().Any(a => a.INVCOUNT_TASK_ID == item.INVCOUNT_TASK_ID))
                {
                    throw new BusinessException("未查找到任务ID:" + item.INVCOUNT_TASK_ID + ",对应的盘点信息");
                }
            }
        }
        /// <summary>
        /// Fails if any selected task is no longer New (already assigned or received), or if none
        /// of its details is still without a device task.
        /// </summary>
        void CheckStatus()
        {
            // Task IDs of the current order only; rows of other orders are checked when their own
            // group is processed.
            List<string> taskIds = datas.Where(w => w.INVCOUNT_ID == orderId).Select(s => s.INVCOUNT_TASK_ID).ToList();
            //如果有正在操作中的单据（已指派或已领取）
            if (relatedData.GetDetails().Any(a => taskIds.Contains(a.INVCOUNT_TASK_ID) && a.INVCOUNT_STATUS_SC != InvCountStatus.New))
            {
                throw new BusinessException("非开放状态不能操作");
            }
            // Passes if at least one detail in the selected tasks has an empty
            // DEVICE_INTERACTIVE_TASK_ID, so a batch where some details were already sent still
            // goes ahead.
            if (!relatedData.GetDetails().Any(a => taskIds.Contains(a.INVCOUNT_TASK_ID) && string.IsNullOrWhiteSpace(a.DEVICE_INTERACTIVE_TASK_ID)))
            {
                throw new BusinessException("没有可发放的盘点明细");
            }
        }
        /// <summary>
        /// Processes each order in turn, then hands Commit a callback that starts RunAsync with an
        /// empty action on a warehouse task context; an exception thrown by any order stops the
        /// loop before Commit.
        /// </summary>
        public void BatchExceute()
        {
            // Grouping lets the order-scoped cache hold one order at a time, e.g. rows for orders
            // A, B, A become two passes: A with two rows, then B.
            var groupByOrder = datas.GroupBy(b => b.INVCOUNT_ID);
            foreach (var item in groupByOrder)
            {
                Init(item.Key);
                Exceute();
            }
            this.Commit(() =>
            {
                TaskContextExtensions.RunAsync(new TaskContextWithWh(this.Unity), w => { });
            });
        }
        /// <summary>
        /// Switches the shared state to another order; the Reset must run before Register so that
        /// details of the previous order do not remain in the cache.
        /// </summary>
        void Init(string id)
        {
            orderId = id;
            relatedData.Reset();
            relatedData.Register(id);
            // The result is discarded; the call is made only for its effect on the cache, after
            // the new order is registered.
            var _ = relatedData.GetDetails();
        }
        /// <summary>
        /// 执行指派
        /// </summary>
        void Exceute()
        {
            // The checks run before Update so that nothing is stamped on an invalid order, and the
            // location check runs before device tasks are generated because TransToDeviceTask
            // reads each passage's PUTDOWN_PORT_LOC without a null check.
            CheckExist();
            CheckStatus();
            Update();
            // Same-named method exists elsewhere in the class.
            PreLoadLocData();
            GenerateWCSTaskAndGrant();
        }

        /// <summary>
        /// Registers every detail location in the location cache and rejects the order if any
        /// location has PASSAGE &lt;= 0, or if any passage is missing or has no PUTDOWN_PORT_LOC;
        /// each message lists the offending locations.
        /// </summary>
        private void PreLoadLocData()
        {
            List<string> locs = relatedData.GetDetails().Select(s => s.LOC).ToList();

            cacheLocData.RegisterIds(locs);
            // The passage check comes first, so a location with no passage is reported under the
            // passage message and not the port message.
            if (cacheLocData.GetLocations(locs).Where(a => a.PASSAGE <= 0).Any())
            {
                throw new BusinessException(C.R("LOC") + string.Join(",", cacheLocData.GetLocations(locs).Where(a => a.PASSAGE <= 0).Select(s => s.LOC).ToArray()) + "未维护" + C.R("PASSAGE"));
            }
            // The null-conditional treats a location with no passage record the same as one with
            // an empty port.
            if (cacheLocData.GetPassage(locs).Where(a => string.IsNullOrWhiteSpace(a?.PUTDOWN_PORT_LOC)).Any())
            {
                throw new BusinessException(C.R("LOC") + C.R("或") + C.R("PASSAGE")
                    + string.Join(",", locs.Select(s => new { s, P = cacheLocData.GetPassage(s) }).Where(a => string.IsNullOrWhiteSpace(a.P?.PUTDOWN_PORT_LOC)).Select(s => s.s).ToArray()) + "未维护" +
                    C.R("PUTDOWN_PORT_LOC"));
            }
        }

        /// <summary>
        /// 更新盘点任务信息
        /// </summary>
        public void Update()
        {
            //1.先更新盘点信息
            foreach (var item in datas)
            {
                // Loops over all input rows; only the details in the cache, which holds the
                // current order, can match, so each order's details are updated during its own
                // pass.
                foreach(var data in relatedData.GetDetails().Where(w => w.INVCOUNT_TASK_ID == item.INVCOUNT_TASK_ID).ToList())
                {
                    // Details that already have a device task are left unchanged, so running the
                    // batch again does not overwrite their assignment.
                    if (string.IsNullOrWhiteSpace(data.DEVICE_INTERACTIVE_TASK_ID))
                    {
                        data.IS_CREATE_DEVICE_TASK = "Y";
                        // Extend copies the input row onto the entity; LINE_ID is saved and then
                        // restored so the detail keeps its own line number.
                        var lineId = data.LINE_ID;
                        data.Extend(item);
                        data.LINE_ID = lineId;
                        // Assignee and date are set after Extend so that values from the input row
                        // cannot replace them.
                        data.ASSIGN_BY = LoginUser.UserID;
                        data.ASSIGN_DATE = DateTime.Now;
                        data.AutoFillModelData(Unity, true);
                    }
                }
            }
        }

        /// <summary>
        /// Read by GetInvCountTaskByUser only when the user licence is switched on; when null, the
        /// licence rule filter is skipped.
        /// </summary>
        public SCM.WMS7.DTO.Api.UserLisenseOption UserLisenseOption { get; set; }
        /// <summary>
        /// When true and the licence is on, the owner-authority filter is applied to the detail
        /// query.
        /// </summary>
        public bool IsUseUserAuth { get; set; }
        /// <summary>
        /// 获取盘点任务信息
        /// </summary>
        /// <param name="invcountDetailType"></param>
        /// <param name="invcountid"></param>
        /// <param name="lpnid"></param>
        /// <param name="groupType"></param>
        /// <returns></returns>
        public List<InvCountQueryDTOEX> GetInvCountTaskByUser(string invcountDetailType, string invcountid, string lpnid, string groupType)
        {
            // Confirmed and Closed are excluded both at header level and at detail level.
            List<int> invCountStatusNo = new List<int>();
            invCountStatusNo.Add(InvCountStatus.Confirmed);
            invCountStatusNo.Add(InvCountStatus.Closed);


            List<int> invCountStatus = new List<int>();
            // "FST" selects first-count statuses; any other detail type selects the recount
            // statuses.
            if (invcountDetailType == "FST")
            {
                //无需分派任务（待盘点、待重盘、盘点中、待复盘）
                invCountStatus.AddRange(new List<int>()
                {
                    InvCountStatus.New,
                    InvCountStatus.CReleased,
                    InvCountStatus.InCounting,
                    InvCountStatus.Counted
                });
            }
            else
            {
                //无需分派任务（待重盘、复盘中、已复盘）
                invCountStatus.AddRange(new List<int>()
                {
                    InvCountStatus.RCReleased,
                    InvCountStatus.InRecounting,
                    InvCountStatus.Recounted
                });
            }
            // AsNoTracking because these headers are only read and mapped into DTOs.
            var invcounts = repo.GetQueryableByQuery<inv_count>(n => !invCountStatusNo.Contains(n.INVCOUNT_STATUS_SC) && invCountStatus.Contains(n.INVCOUNT_STATUS_SC)).AsNoTracking();
            //invcountType
            invcounts = invcounts.Where(p => p.INVCOUNT_TYPE_SC != "RandomCount");
            // Random counts are excluded just above; the order ID filter is a substring match, so
            // "01" matches any order ID that contains it.
            if (!string.IsNullOrEmpty(invcountid))
            {
                invcounts = invcounts.Where(p => p.INVCOUNT_ID.Contains(invcountid));
            }

            // Headers are loaded here, so the detail query can use their IDs and
            // InvcountDetailGroupTaskId reuses them without loading them again.
            List<inv_count> invcountDatas = invcounts.ToList();

            List<string> invcountIds = invcountDatas.Select(n => n.INVCOUNT_ID).ToList();

            string userid = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().UserID;
            // A detail row is shown to the current user only if it is assigned to that user or not
            // assigned at all, and it must have a task ID.
            var queryDetails = repo.GetQueryableByQuery<v_inv_count_detail_by_user>(q => invcountIds.Contains(q.INVCOUNT_ID)
                    && !invCountStatusNo.Contains(q.INVCOUNT_STATUS_SC)
                    && q.INVCOUNT_DETAIL_TYPE == invcountDetailType
                    && !string.IsNullOrEmpty(q.INVCOUNT_TASK_ID)
                    && (q.ASSIGN_BY == userid || q.ASSIGN_BY == null));
            if (!string.IsNullOrEmpty(lpnid))
            {
                queryDetails = queryDetails.Where(p => p.LPN_ID.Contains(lpnid));
            }

            // Each query in this list is loaded separately; with licence rules there can be
            // several, one from each AppendByQuery result.
            List<IQueryable<v_inv_count_detail_by_user>> queries = new List<IQueryable<v_inv_count_detail_by_user>>();
            var userLisence = Resolve<UserLisenseManager>();
            if (userLisence.IsTurnOn)
            {
                if (IsUseUserAuth)
                {
                    UserAuthorityManager ua = Resolve<UserAuthorityManager>();
                    ua.AddOwnerAuthority();
                    queryDetails = ua.Append(queryDetails);
                }
                // The licence is set up for "COUNT" by AREA and ZONE; CheckUserLisence and
                // SetCheckUserAreaAuth run before AppendByQuery produces the rule-filtered
                // queries.
                if (UserLisenseOption != null)
                {
                    userLisence.NoLocConvert().Init(UserLisenseOption.Type);
                    userLisence.Init("COUNT", new string[] { "AREA", "ZONE" });
                    userLisence.CheckUserLisence();//检查是否配置了权限规则
                    userLisence.SetCheckUserAreaAuth();//是否勾选了区域权限规则检查

                    queries.AddRange(userLisence.AppendByQuery(queryDetails));
                }
                else
                {
                    queries.Add(queryDetails);
                }
            }
            else
            {
                queries.Add(queryDetails);
            }


            // A task ID is kept only from the first query that returns it, so later queries cannot
            // claim it again.
            List<string> taskIds = new List<string>();
            var ruleDetailMap = new Dictionary<string, Tuple<v_inv_count_detail_by_user, LisenceRuleData>>();
            foreach (var item in queries)
            {
                var taskDetails = item.ToList();
                if (taskDetails.Any())
                {
                    // Except removes task IDs already collected, which also keeps the
                    // Dictionary.Add below from failing on a duplicate key.
                    var _taskIds = taskDetails.Select(s => s.INVCOUNT_TASK_ID).Distinct().Except(taskIds).ToList();
                    if (userLisence.IsTurnOn)
                    {
                        // Each task takes the assign rule of the query that first returned it,
                        // paired with its first view row.
                        LisenceRuleData ruleData = userLisence.GetAssignRule(item);
                        foreach (var t in _taskIds)
                        {
                            // When the licence is on, every task ID added to taskIds gets an entry
                            // here, which the indexer in InvcountDetailGroupTaskId relies on.
                            ruleDetailMap.Add(t, new Tuple<v_inv_count_detail_by_user, LisenceRuleData>(taskDetails.First(n => n.INVCOUNT_TASK_ID == t), ruleData));
                        }
                    }
                    taskIds.AddRange(_taskIds);
                }
            }
            // Loads every detail of the chosen tasks, so rows of a task come back even if the user
            // view did not return them.
            var invcountDetails = repo.GetByQuery<inv_count_detail>(q => taskIds.Contains(q.INVCOUNT_TASK_ID));
            if (!string.IsNullOrEmpty(lpnid))
            {
                // The LPN filter is applied again to the full details, with a null check because
                // some details have no LPN.
                invcountDetails = invcountDetails.Where(p => p.LPN_ID != null && p.LPN_ID.Contains(lpnid)).ToList();
            }

            List<InvCountQueryDTOEX> dt = InvcountDetailGroupTaskId(invcountDetails, groupType, invcountDatas, ruleDetailMap);
            return SortInvCountQueryDtoEx2(dt);
        }
        /// <summary>
        /// Builds the result as five buckets, each sorted by SortInvCountTask: my tasks in counting
        /// or recounting, my released tasks, my New tasks, unassigned tasks, then my counted or
        /// recounted tasks. Rows assigned to another user, or with any other status, appear in no
        /// bucket and are left out.
        /// </summary>
        private List<InvCountQueryDTOEX> SortInvCountQueryDtoEx2(List<InvCountQueryDTOEX> invCountDtoExList)
        {
            List<InvCountQueryDTOEX> sortResult = new List<InvCountQueryDTOEX>();
            // Null or empty input returns a new empty list, never null.
            if (invCountDtoExList == null || !invCountDtoExList.Any())
            {
                return sortResult;
            }
            // 0.3、我指派的已领取
            sortResult.AddRange(SortInvCountTask(invCountDtoExList.Where(p => p.ASSIGN_BY == LoginUser.UserID && new List<int>() { InvCountStatus.InCounting, InvCountStatus.InRecounting }.Contains(p.INVCOUNT_STATUS_SC))));
            // 0.3、我指派的已打印
            sortResult.AddRange(SortInvCountTask(invCountDtoExList.Where(p => p.ASSIGN_BY == LoginUser.UserID && new List<int>() { InvCountStatus.CReleased, InvCountStatus.RCReleased }.Contains(p.INVCOUNT_STATUS_SC))));
            // 1、我指派的已创建
            sortResult.AddRange(SortInvCountTask(invCountDtoExList.Where(p => p.ASSIGN_BY == LoginUser.UserID && p.INVCOUNT_STATUS_SC == InvCountStatus.New)));
            // 2.1、没指派的
            sortResult.AddRange(SortInvCountTask(invCountDtoExList.Where(p => string.IsNullOrEmpty(p.ASSIGN_BY))));
            // 3.1、我指派的已完成--待确认
            sortResult.AddRange(SortInvCountTask(invCountDtoExList.Where(p => p.ASSIGN_BY == LoginUser.UserID && new List<int>() { InvCountStatus.Counted, InvCountStatus.Recounted }.Contains(p.INVCOUNT_STATUS_SC))));
            return sortResult;
        }

        /// <summary>
        /// 拆单转换
        /// </summary>
        /// <param name="invcountDetails"></param>
        /// <param name="GroupType"></param>
        /// <param name="invcountDatas">如果为空，则从数据库读取</param>
        /// <param name="ruleDetailMap"></param>
        /// <returns></returns>
        private List<InvCountQueryDTOEX> InvcountDetailGroupTaskId(List<inv_count_detail> invcountDetails, string GroupType,
            List<inv_count> invcountDatas = null, Dictionary<string, Tuple<v_inv_count_detail_by_user, LisenceRuleData>> ruleDetailMap = null)
        {
            // Status and mode code tables, used to turn the codes into display names.
            SysCodeSetting invcountStatusCodeSetting = new SysCodeSetting(SysCodeSetting.INV_COUNT_STATUS, this.Unity);
            SysCodeSetting invcountModeCodeSetting = new SysCodeSetting(SysCodeSetting.INV_COUNT_MODE, this.Unity);

            List<InvCountQueryDTOEX> invCountDtoExList = new List<InvCountQueryDTOEX>();
            // GetInvCountTaskByUser passes the headers; otherwise they are loaded from the
            // distinct order IDs of the details.
            if (invcountDatas == null)
            {
                List<string> invcountIds = invcountDetails.Select(n => n.INVCOUNT_ID).Distinct().ToList();
                invcountDatas = repo.GetByQuery<inv_count>(n => invcountIds.Contains(n.INVCOUNT_ID));
            }

            var invcountDataDtos = WmsAutoMapper.Mapper.Map<List<inv_count>, List<InvCountEditDTO>>(invcountDatas, new List<InvCountEditDTO>());
            // Rules and rule details are loaded once for all orders, then looked up in memory for
            // each row.
            List<string> invCountRuleIds = invcountDataDtos.Select(p => p.INVCOUNT_RULE_ID).Distinct().ToList();
            //回写任务生成维度，从actionRules列表中获取的
            var inv_count_rules = repo.GetByQuery<inv_count_rule>(p => invCountRuleIds.Contains(p.INVCOUNT_RULE_ID), true, true);
            //是否扫描并跟踪LPNS
            var inv_count_rule_details = repo.GetByQuery<inv_count_rule_detail>(p => invCountRuleIds.Contains(p.INVCOUNT_RULE_ID), true, true);

            // Locations give the zone of each row and area_detail gives the area; a location
            // without a match leaves both null.
            var locIds = invcountDetails.Select(p => p.LOC).Distinct().ToList();
            //回写Zone ID
            var locations = repo.GetByQuery<location>(p => locIds.Contains(p.LOC));
            var zoneIds = locations.Select(p => p.ZONE_ID).Distinct().ToList();
            var areaDetails = repo.GetByQuery<area_detail>(p => zoneIds.Contains(p.ZONE_ID));

            //回写USER NAME
            List<string> userIds = invcountDetails.Select(p => p.ASSIGN_BY).Distinct().ToList();
            // The user list is filtered by the distinct assignee IDs, which may include null for
            // unassigned details; rows with no match get a null ASSIGN_NAME.
            var users = GetUserInfoList(userIds);
            foreach (var invcountItem in invcountDetails.GroupBy(n => n.INVCOUNT_ID))
            {
                // First throws if a detail's order has no header in invcountDatas.
                InvCountEditDTO currentInvCount = invcountDataDtos.First(n => n.INVCOUNT_ID == invcountItem.Key);
                // "LPN" makes one row per task and LPN; any other value makes one row per task.
                if (GroupType == "LPN")
                {
                    //按LPN分组的时候，INVCOUNT_TASK_IDs为同一单据相同LOC相同LPN的记录,
                    foreach (var taskItem in invcountItem.GroupBy(n => new { n.INVCOUNT_TASK_ID, n.LPN_ID }))
                    {
                        var invcountStatusLs = taskItem.Select(n => n.INVCOUNT_STATUS_SC).Distinct().ToList();
                        int invCountTaskStatus = 10;
                        // A single distinct status is used as it is; with mixed statuses the
                        // highest minus 5 is used, e.g. distinct statuses {20, 40} give 35.
                        if (invcountStatusLs.Count == 1)
                        {
                            invCountTaskStatus = invcountStatusLs.First();
                        }
                        else
                        {
                            invCountTaskStatus = invcountStatusLs.Max(n => n) - 5;
                        }

                        InvCountQueryDTOEX invCountDtoEx = new InvCountQueryDTOEX();
                        // Assignee, date and location come from the first detail in the group, so
                        // other details of the same task are not consulted.
                        invCountDtoEx.ASSIGN_BY = taskItem.First().ASSIGN_BY;
                        invCountDtoEx.ASSIGN_DATE = taskItem.First().ASSIGN_DATE;
                        invCountDtoEx.INVCOUNT_ID = currentInvCount.INVCOUNT_ID;
                        invCountDtoEx.INVCOUNT_TASK_ID = taskItem.Key.INVCOUNT_TASK_ID;
                        invCountDtoEx.INVCOUNT_MODE_SC = currentInvCount.INVCOUNT_MODE_SC;
                        invCountDtoEx.INVCOUNT_MODE_CODE = invcountModeCodeSetting.GetDetailName(currentInvCount.INVCOUNT_MODE_SC);
                        invCountDtoEx.INVCOUNT_RULE_ID = currentInvCount.INVCOUNT_RULE_ID;
                        invCountDtoEx.INVCOUNT_STATUS_SC = invCountTaskStatus;
                        invCountDtoEx.INVCOUNT_STATUS_DESCR = invcountStatusCodeSetting.GetDetailName(invCountTaskStatus.ToString());
                        // The display text is chosen from the header type: "FST" takes one
                        // resource key, any other type takes the other.
                        invCountDtoEx.INVCOUNT_TYPE_CODE = currentInvCount.INVCOUNT_TYPE_SC == "FST" ? C.R("CustomsDeclaration_000090") : C.R("CustomsDeclaration_000091");
                        invCountDtoEx.INVCOUNT_TYPE_SC = currentInvCount.INVCOUNT_TYPE_SC;
                        invCountDtoEx.INVCOUNT_DATE = currentInvCount.INVCOUNT_DATE;
                        invCountDtoEx.OWNER_ID = currentInvCount.OWNER_ID;
                        invCountDtoEx.TASK_GENERATION_DIMENSION = inv_count_rules.FirstOrDefault(p => p.INVCOUNT_RULE_ID == currentInvCount.INVCOUNT_RULE_ID)?.TASK_GENERATION_DIMENSION; //回写任务生成维度

                        var locModel = locations.FirstOrDefault(p => p.LOC == taskItem.First().LOC);
                        invCountDtoEx.ZONE_ID = locModel?.ZONE_ID;//回写Zone ID
                        invCountDtoEx.AREA_ID = areaDetails.FirstOrDefault(p => p.ZONE_ID == locModel?.ZONE_ID)?.AREA_ID; //回写Area ID
                        invCountDtoEx.ASSIGN_NAME = users.FirstOrDefault(p => p.UserID == invCountDtoEx.ASSIGN_BY)?.UserName; //回写USER NAME
                        invCountDtoEx.FROM_LOC = taskItem.First().LOC;
                        invCountDtoEx.LPN_ID = taskItem.Key.LPN_ID;
                        // An LPN is tracked only if the rule has an LPN_ID field row with
                        // first-count and recount scan and tracking all set to "Y".
                        invCountDtoEx.IS_TRACK_LPN = inv_count_rule_details.Any(a => a.INVCOUNT_RULE_ID == currentInvCount.INVCOUNT_RULE_ID && a.FIELD_ID == "LPN_ID" && a.IS_FST_COUNT_SCAN == "Y" && a.IS_FST_COUNT_TRACKING == "Y" && a.IS_REC_COUNT_SCAN == "Y" && a.IS_REC_COUNT_TRACKING == "Y");
                        // The map is filled only when the licence is on; otherwise the rule ID,
                        // priority and area sequence stay at the DTO defaults.
                        if (ruleDetailMap != null && ruleDetailMap.Count > 0)
                        {
                            var ruleData = ruleDetailMap[invCountDtoEx.INVCOUNT_TASK_ID].Item2;
                            var v_inv_count_detail_by_user = ruleDetailMap[invCountDtoEx.INVCOUNT_TASK_ID].Item1;
                            invCountDtoEx.TASK_ASSIGN_RULE_ID = ruleData.RULE_ID;
                            // A missing, zero or negative sequence or priority becomes 9999 so the
                            // task sorts after ranked ones, e.g. priority null gives 9999 and
                            // priority 3 stays 3.
                            invCountDtoEx.AREA_GAIN_SEQ = v_inv_count_detail_by_user.AREA_GAIN_SEQ.GetValueOrDefault() <= 0 ? 9999 : v_inv_count_detail_by_user.AREA_GAIN_SEQ.GetValueOrDefault();
                            invCountDtoEx.TASK_ASSIGN_PRIOR = ruleData.TASK_ASSIGN_PRIOR.GetValueOrDefault() <= 0 ? 9999 : ruleData.TASK_ASSIGN_PRIOR.GetValueOrDefault();
                        }
                        invCountDtoExList.Add(invCountDtoEx);
                    }
                }
                else
                {
                    // Same fields as the LPN branch, but without LPN_ID and with LPN tracking
                    // always off.
                    foreach (var taskItem in invcountItem.GroupBy(n => n.INVCOUNT_TASK_ID))
                    {
                        var invcountStatusLs = taskItem.Select(n => n.INVCOUNT_STATUS_SC).Distinct().ToList();
                        int invCountTaskStatus = 10;
                        if (invcountStatusLs.Count == 1)
                        {
                            invCountTaskStatus = invcountStatusLs.First();
                        }
                        else
                        {
                            invCountTaskStatus = invcountStatusLs.Max(n => n) - 5;
                        }

                        InvCountQueryDTOEX invCountDtoEx = new InvCountQueryDTOEX();
                        invCountDtoEx.ASSIGN_BY = taskItem.First().ASSIGN_BY;
                        invCountDtoEx.ASSIGN_DATE = taskItem.First().ASSIGN_DATE;
                        invCountDtoEx.INVCOUNT_ID = currentInvCount.INVCOUNT_ID;
                        invCountDtoEx.INVCOUNT_TASK_ID = taskItem.Key;
                        invCountDtoEx.INVCOUNT_MODE_SC = currentInvCount.INVCOUNT_MODE_SC;
                        invCountDtoEx.INVCOUNT_MODE_CODE = invcountModeCodeSetting.GetDetailName(currentInvCount.INVCOUNT_MODE_SC);
                        invCountDtoEx.INVCOUNT_RULE_ID = currentInvCount.INVCOUNT_RULE_ID;
                        invCountDtoEx.INVCOUNT_STATUS_SC = invCountTaskStatus;
                        invCountDtoEx.INVCOUNT_STATUS_DESCR = invcountStatusCodeSetting.GetDetailName(invCountTaskStatus.ToString());
                        invCountDtoEx.INVCOUNT_TYPE_CODE = currentInvCount.INVCOUNT_TYPE_SC == "FST" ? C.R("CustomsDeclaration_000090") : C.R("CustomsDeclaration_000091");
                        invCountDtoEx.INVCOUNT_TYPE_SC = currentInvCount.INVCOUNT_TYPE_SC;
                        invCountDtoEx.INVCOUNT_DATE = currentInvCount.INVCOUNT_DATE;
                        invCountDtoEx.OWNER_ID = currentInvCount.OWNER_ID;
                        invCountDtoEx.TASK_GENERATION_DIMENSION = inv_count_rules.FirstOrDefault(p => p.INVCOUNT_RULE_ID == currentInvCount.INVCOUNT_RULE_ID)?.TASK_GENERATION_DIMENSION; //回写任务生成维度

                        var locModel = locations.FirstOrDefault(p => p.LOC == taskItem.First().LOC);
                        invCountDtoEx.ZONE_ID = locModel?.ZONE_ID;//回写Zone ID
                        invCountDtoEx.AREA_ID = areaDetails.FirstOrDefault(p => p.ZONE_ID == locModel?.ZONE_ID)?.AREA_ID; //回写Area ID
                        invCountDtoEx.ASSIGN_NAME = users.FirstOrDefault(p => p.UserID == invCountDtoEx.ASSIGN_BY)?.UserName; //回写USER NAME
                        invCountDtoEx.FROM_LOC = taskItem.First().LOC;
                        invCountDtoEx.IS_TRACK_LPN = false;
                        if (ruleDetailMap != null && ruleDetailMap.Count > 0)
                        {
                            var ruleData = ruleDetailMap[invCountDtoEx.INVCOUNT_TASK_ID].Item2;
                            var v_inv_count_detail_by_user = ruleDetailMap[invCountDtoEx.INVCOUNT_TASK_ID].Item1;
                            invCountDtoEx.TASK_ASSIGN_RULE_ID = ruleData.RULE_ID;
                            invCountDtoEx.AREA_GAIN_SEQ = v_inv_count_detail_by_user.AREA_GAIN_SEQ.GetValueOrDefault() <= 0 ? 9999 : v_inv_count_detail_by_user.AREA_GAIN_SEQ.GetValueOrDefault();
                            invCountDtoEx.TASK_ASSIGN_PRIOR = ruleData.TASK_ASSIGN_PRIOR.GetValueOrDefault() <= 0 ? 9999 : ruleData.TASK_ASSIGN_PRIOR.GetValueOrDefault();
                        }

                        invCountDtoExList.Add(invCountDtoEx);
                    }
                }
            }
            return invCountDtoExList;
        }

        /// <summary>
        /// Orders by assign priority, then area sequence, area, zone and source location; when no
        /// rule data was mapped, the first two keys are equal across rows and the area, zone and
        /// location decide the order.
        /// </summary>
        private IEnumerable<InvCountQueryDTOEX> SortInvCountTask(IEnumerable<InvCountQueryDTOEX> tasks)
        {
            return tasks
                    .OrderBy(n => n.TASK_ASSIGN_PRIOR)
                    .ThenBy(n => n.AREA_GAIN_SEQ)
                    .ThenBy(p => p.AREA_ID)
                    .ThenBy(p => p.ZONE_ID)
                    .ThenBy(p => p.FROM_LOC);
        }
        /// <summary>
        /// 获取账户信息列表
        /// </summary>
        /// <param name="userIdList"></param>
        /// <returns></returns>
        private List<SCM.RoleManage.DTO.DTOQueryUserInfo> GetUserInfoList(List<string> userIdList)
        {
            // The user lookup is limited to the listed IDs, the login user's TTID and active
            // accounts.
            List<ConditionItem> para = new List<ConditionItem>();
            para.Add(new ConditionItem
            {
                Field = "UserID",
                Method = QueryMethod.In,
                Value = userIdList.ToArray()
            });
            para.Add(new ConditionItem
            {
                Field = "TTID",
                Method = QueryMethod.Equal,
                Value = this.LoginUser.TTID
            });
            para.Add(new ConditionItem()
            {
                Field = "IsActive",
                Method = QueryMethod.Equal,
                Value = "Y"
            });
            SearchParameters searchParameters = CommonMethod.BuildSearchParameters(9999, para.ToArray());
            return SCM.WMS7.Proxy.ThirdParty.SCMRoleManageClinet.GetInstance().SeachPageEntity(searchParameters);
        }

        /*每个计划任务的详情  转成设备任务*/
        private IEnumerable<DeviceTaskDetailDTO> TransToDeviceTask(InvCountDetailEditDTO s)
        {
            // Builds one device task line per cached detail of the planned task, taking the target
            // location from the passage's put-down port.
            var detail = relatedData.GetDetails().Where(w => w.INVCOUNT_TASK_ID == s.INVCOUNT_TASK_ID);
            var result = new List<DeviceTaskDetailDTO>();
            foreach (var item in detail)
            {
                var deviceTaskDetail = new DeviceTaskDetailDTO();
                deviceTaskDetail.Extend(item);
                // A detail with no count quantity produces a task quantity of 0.
                deviceTaskDetail.TASK_QTY = item.COUNT_QTY.GetValueOrDefault();
                // Order ID and line ID are joined as text, e.g. order "IC01" line "3" gives
                // "IC013".
                deviceTaskDetail.DETAIL_ID = item.INVCOUNT_ID + item.LINE_ID;
                deviceTaskDetail.DETAIL_LINE_ID = item.LINE_ID;
                deviceTaskDetail.ORDER_LINE_ID = item.LINE_ID;
                deviceTaskDetail.ORDER_ID = item.INVCOUNT_ID;
                // Relies on PreLoadLocData having registered this location and checked that its
                // passage has a port; otherwise GetPassage may return null here.
                deviceTaskDetail.TO_LOC = cacheLocData.GetPassage(item.LOC).PUTDOWN_PORT_LOC;
                result.Add(deviceTaskDetail);
            }
            return result;
        }

    }
}
