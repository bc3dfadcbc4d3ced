/*
 * Maintains operation check rules, their numbered detail lines, the order filter rows under each
 * line, and the roles and users linked to a line, and runs a rule check over a comma-separated
 * list of order ids. Writes are queued through the CRUD repository and become durable only when
 * the shared unit of work commits. The detail and delete methods then clear the cached rule,
 * detail and filter tables so later reads reload them. The rule check resolves a processor from
 * the order type, runs it, and narrows the id list to the orders that passed. The file also
 * declares option and DTO classes for replenishment preview and replenishment tasks.
 */
using Quantum.FrameWorkCore.Cache.Interface;
using AutoMapper;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.ICommon;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.OperationCheckRule;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.Framework;
using Quantum.Framework.ORM;
using SCM.WMS7.Service.WMS;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.IService
{

    /// <summary>
    /// Groups an owner, SKU and location key with a sku_replenishment record and the vinventory
    /// rows for that key; the three key strings start as null until set.
    /// </summary>
    public class SkuLocVinventory
    {
        public string OwnerId { get; set; } = null;
        public string SkuId { get; set; } = null;
        public string LocId { get; set; } = null;
        public sku_replenishment SkuRep { get; set; }  
        public List<vinventory> Invs { get; set; }   
    }

    /// <summary>
    /// 补货预览需要用到的DTO
    /// </summary>
    public class ReplenishmentPreViewRequest
    {
        /// <summary>
        /// 出库单号
        /// </summary>
        public string ShippingOrderId { get; set; }
        /// <summary>
        /// 货品明细行号
        /// </summary>
        public decimal? LineId { get; set; }
        /// <summary>
        /// 订单要求数量
        /// </summary>
        public decimal OrderQty { get; set; }
        /// <summary>
        /// 可用量
        /// </summary>
        public decimal AvailableUsedQty { get; set; }
    }

    /// <summary>
    /// 补货预览使用的操作选项
    /// </summary>
    public class ReplenishmentPreviewOptions
    {
        /// <summary>
        /// 指定预览方式
        /// LocId:指定库位
        /// Inventory:指定库存
        /// </summary>
        public string SpecifyMode { get; set; }
        /// <summary>
        /// 是否忽略存在未完成的补货
        /// true:不判断sku,loc是否存在未完成的补货;false:进行判断
        /// </summary>
        public bool IsIgnoreUncompletedReplenishment { get; set; }
    }

    /// <summary>
    /// 创建补货选项，并予以传递，供下游使用
    /// </summary>
    public class ReplenishmentTaskOptions
    {
        /// <summary>
        /// 记录每次补货的结果，跟每个inv的操作绑定在一起（修改库存后，可直接进行批量插入补货结果表）
        /// </summary>
        public bool IsRecordAllDisposeResult { get; set; }
        /// <summary>
        /// 是否预分配内订单明细的预分配量
        /// </summary>
        public bool IsPreAllocated { get; set; }
        /// <summary>
        /// 是否使用整托
        /// </summary>
        public bool IsUsedInvPack { get; set; }
     
        /// <summary>
        /// 本次补货占用的库存量
        /// </summary>
        public Dictionary<string, decimal> OccupyInvs { get; set; }
        /// <summary>
        /// 波次Id
        /// </summary>
        public string WaveId { get; set; }

        public bool IsRecordLpnInvs { get; set; }
    }

    /// <summary>
    /// 任务控制
    /// </summary>
    public class TaskControlOptions
    {
        /// <summary>
        /// 行下架结束是否要求完全下架
        /// </summary>
        public bool IsLineExecuteMustCompleted { get; set; }

        /// <summary>
        /// 是否允许货主指定超出指定数量的库存
        /// </summary>
        public bool IsAllowExcessExecute { get; set; } = false;
    }

    /// <summary>
    /// Rule maintenance service. Every write method relies on the one injected unit of work, so
    /// entity changes queued by one call are saved by whichever Commit runs next on that context.
    /// </summary>
    public class OperationCheckRuleService : BaseService, IOperationCheckRuleService
    {
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;
        /// <summary>
        /// Login user read once, when the service is built; role and user links take WH_ID and
        /// CREATED_BY from this snapshot rather than re-reading the session.
        /// </summary>
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO _user;
        public OperationCheckRuleService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
            _unity = unity;
            _user = UserContext.GetLoginUser();
        }

        /// <summary>
        /// Maps the DTO onto a new entity, fills the standard model fields and queues the insert
        /// and notification. It does not commit; Save does that after this returns.
        /// </summary>
        public void Create(OperationCheckRuleEditDTO ruleDTO)

        {
            operation_check_rule rule = new operation_check_rule();
            WmsAutoMapper.Mapper.Map<OperationCheckRuleEditDTO, operation_check_rule>(ruleDTO, rule);
            CommonMethod.AutoFillModelData<operation_check_rule>(rule, _unity, true);
            _crud.Insert<operation_check_rule>(rule);
            _unitofWork.Notify(_unity, new List<object>() { rule });
            
        }

        /// <summary>
        /// Maps the DTO over the already-loaded entity, so every mapped field is overwritten by the
        /// DTO value, then queues the update. Commit is left to Save.
        /// </summary>
        public void Edit(OperationCheckRuleEditDTO ruleDTO,
            operation_check_rule rule)
        {
            WmsAutoMapper.Mapper.Map<OperationCheckRuleEditDTO, operation_check_rule>(ruleDTO, rule);
            CommonMethod.AutoFillModelData<operation_check_rule>(rule, _unity, true);
            _crud.Update<operation_check_rule>(rule);
            _unitofWork.Notify(_unity, new List<object>() { rule });
        }

        /// <summary>
        /// Rejects a null or empty rule id or name with a localized BusinessException. Save calls
        /// it first, so an empty id never reaches GetById or the insert.
        /// </summary>
        private void CheckReqired(OperationCheckRuleEditDTO rule)
        {
            if (string.IsNullOrEmpty(rule.OPERATION_RULE_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(
                    string.Format(C.R("{0}不能为空"), C.R("OPERATION_RULE_ID")));
            }

            if (string.IsNullOrEmpty(rule.OPERATION_RULE_NAME))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(
                    string.Format(C.R("{0}不能为空"), C.R("OPERATION_RULE_NAME")));
            }
        }

        /// <summary>
        /// Upserts one detail line by its composite key (rule id, line id) and, when a constraint
        /// JSON string is supplied, replaces that line's order filter rows. All changes go out in a
        /// single commit, and the caches are cleared after it.
        /// </summary>
        public bool SaveDetail(OperationCheckRuleDetailEditDTO ruleDetail)
        {
            string constraintSetValue = ruleDetail.OrderContraintValue;
            ICache cache = CacheManager.GetCache();
            Quantum.FrameWorkCore.CommonModels.DTO_WMS_WAREHOUSE_INFO warehouse = CommonHelper.GetWarehouseFromSession();
            // Turns off automatic change detection on the shared context before the lookup and
            // writes; this method does not switch it back on, so later work on the same context
            // also runs without it.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            operation_check_rule_detail ruleDetailModel =
                _crud.GetByID<operation_check_rule_detail>(ruleDetail.OPERATION_RULE_ID, ruleDetail.LINE_ID);

            // Existing line: the DTO is mapped over the loaded entity. Missing line: a new entity
            // is built from the DTO and inserted.
            if (ruleDetailModel != null) {
                WmsAutoMapper.Mapper.Map<OperationCheckRuleDetailEditDTO, operation_check_rule_detail>(ruleDetail,
                    ruleDetailModel);
                AutoFillModelData(ruleDetailModel);
                _crud.Update<operation_check_rule_detail>(ruleDetailModel);
            }
            else
            {
                ruleDetailModel = new operation_check_rule_detail();
                WmsAutoMapper.Mapper.Map<OperationCheckRuleDetailEditDTO, operation_check_rule_detail>(ruleDetail, ruleDetailModel);
                AutoFillModelData(ruleDetailModel);
                _crud.Insert<operation_check_rule_detail>(ruleDetailModel);
            }
            var cuntLogInUser = UserContext.GetLoginUser();
           
            // Filters are replaced only when the string is non-empty; null or "" leaves the
            // existing filter rows untouched. The old rows for this rule and line are deleted
            // before parsing, so "[]" removes every filter and adds none.
            if (!string.IsNullOrEmpty(constraintSetValue))
            {
                _crud.Delete<operation_rule_order_filter>(d => d.OPERATION_RULE_ID == ruleDetail.OPERATION_RULE_ID && d.LINE_ID == ruleDetail.LINE_ID);
                List<ConstraintSetValue> constaint = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(constraintSetValue);
                if (constaint!=null&&constaint.Count>0)
                {
                    List<operation_rule_order_filter> alldate = new List<operation_rule_order_filter>();
                    // Sequence numbers restart at 1 on each save and follow the JSON array order,
                    // so three constraints get SEQ_NO 1, 2 and 3.
                    decimal seq = 1;
                    foreach (ConstraintSetValue c in constaint)
                    {
                        operation_rule_order_filter ruleorderMode = new operation_rule_order_filter();
                        // Falls back to an empty warehouse id when the session holds no warehouse.
                        ruleorderMode.WH_ID = warehouse!=null?warehouse.WH_GID: string.Empty;
                        ruleorderMode.GUID = Guid.NewGuid().ToString("N");
                        ruleorderMode.OPERATION_RULE_ID = ruleDetail.OPERATION_RULE_ID;
                        ruleorderMode.LINE_ID = ruleDetail.LINE_ID;
                        ruleorderMode.SEQ_NO = seq;
                        ruleorderMode.OPERATOR = c.op;
                        ruleorderMode.FILTER_TABLE = c.tableValueSC;
                        ruleorderMode.FILTER_FIELD = c.filedValue;
                        ruleorderMode.GROUP = c.group;
                        ruleorderMode.LOGIC = c.logic;
                        ruleorderMode.FILTER_VALUE = c.val;
                        AutoFillModelData(ruleorderMode);
                        CommonMethod.ConvertNULL(ruleorderMode, true);
                        alldate.Add(ruleorderMode);
                        seq ++;
                    }
                    // New filter rows go straight into the context's DbSet rather than through
                    // _crud, and are saved by the commit below together with the detail upsert and
                    // the delete.
                    _unitofWork.DataContext.operation_rule_order_filter.AddRange(alldate);
                }
            }
            _unitofWork.Commit();
            //清缓存
            CacheMethod.ClearCache<operation_check_rule_detail>();
            CacheMethod.ClearCache<operation_rule_order_filter>();
            CacheMethod.ClearCache<operation_check_rule>();
            return true;
        }

        /// <summary>
        /// Deletes the listed lines of one rule. The ids are parsed as decimals, so "1,,3" gives
        /// [1, 3], and a non-numeric entry throws before any delete is queued. Filter rows are
        /// deleted before their detail rows, and both go out in one commit.
        /// </summary>
        public bool DeleteDetail(string ruleId, string LineIds)
        {
            List<decimal> lineidlist = LineIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => { return decimal.Parse(s); }).ToList();
            _crud.Delete<operation_rule_order_filter>(d => d.OPERATION_RULE_ID == ruleId && lineidlist.Contains(d.LINE_ID));
            _crud.Delete<operation_check_rule_detail>(d => d.OPERATION_RULE_ID == ruleId && lineidlist.Contains(d.LINE_ID));
            _unitofWork.Commit();
            CacheMethod.ClearCache<operation_check_rule_detail>();
            CacheMethod.ClearCache<operation_rule_order_filter>();
            return true;
        }

        /// <summary>
        /// Deletes every filter row and detail line of the rule in one commit, but not the rule
        /// header itself. The rule cache is left as it is; only the detail and filter caches are
        /// cleared.
        /// </summary>
        public bool DeleteDetails(string ruleId)
        {
            
            _crud.Delete<operation_rule_order_filter>(d => d.OPERATION_RULE_ID == ruleId);
            _crud.Delete<operation_check_rule_detail>(d => d.OPERATION_RULE_ID == ruleId);
           
           _unitofWork.Commit();
            CacheMethod.ClearCache<operation_check_rule_detail>();
            CacheMethod.ClearCache<operation_rule_order_filter>();
            return true;
        }
        public OperationCheckRuleEditDTO Get(string ruleId)
        {
            return _baseDataEx.GetEditModel<operation_check_rule, OperationCheckRuleEditDTO>(ruleId);
        }

        public operation_check_rule GetById(string ruleId)
        {
            return _crud.GetByID<operation_check_rule>(ruleId);
        }


        /// <summary>
        /// LineId arrives as text and is parsed with decimal.Parse, so a non-numeric value throws
        /// FormatException before the lookup runs.
        /// </summary>
        public OperationCheckRuleDetailEditDTO GetDetail(string ruleId, string LineId)
        {
            OperationCheckRuleDetailEditDTO dto = new OperationCheckRuleDetailEditDTO();
            WmsAutoMapper.Mapper.Map<operation_check_rule_detail, OperationCheckRuleDetailEditDTO>(_crud.
                GetByID<operation_check_rule_detail>(ruleId, decimal.Parse(LineId)), dto);
            return dto;
        }
        public List<operation_check_rule_detail> GetDetails(string ruleId)
        {
            // Returns only lines whose IS_ACTIVE is "Y"; inactive lines are left out.
            return _crud.GetByQuery<operation_check_rule_detail>(n => n.OPERATION_RULE_ID == ruleId && n.IS_ACTIVE.Equals("Y"), true, false);
        }
        /// <summary>
        /// Validates the DTO, then inserts or updates depending on whether the rule id already
        /// exists. One commit covers either branch. Unlike the detail methods, this one clears no
        /// cache.
        /// </summary>
        public bool Save(OperationCheckRuleEditDTO ruleDto)
        {

            CheckReqired(ruleDto);
            operation_check_rule rule = GetById(ruleDto.OPERATION_RULE_ID);
            if (rule == null)
            {
                Create(ruleDto);
            }
            else
            {
                Edit(ruleDto, rule);
            }
            _unitofWork.Commit();
            return true;
        }
        /// <summary>
        /// Deletes in child-to-parent order (filters, details, rules) for every id in the list,
        /// then commits once and clears all three caches.
        /// </summary>
        public bool DeleteRules(List<string> ruleIds)
        {
            _crud.Delete<operation_rule_order_filter>(d => ruleIds.Contains(d.OPERATION_RULE_ID));
            _crud.Delete<operation_check_rule_detail>(d => ruleIds.Contains(d.OPERATION_RULE_ID));
            _crud.Delete<operation_check_rule>(d => ruleIds.Contains(d.OPERATION_RULE_ID));
            _unitofWork.Commit();
            CacheMethod.ClearCache<operation_check_rule>();
            CacheMethod.ClearCache<operation_check_rule_detail>();
            CacheMethod.ClearCache<operation_rule_order_filter>();
            return true;
        }




        public List<OperationCheckRuleQueryDTO> Search(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<operation_check_rule, OperationCheckRuleQueryDTO>(searchParameters, "", null, "PC");
        }
        public List<OperationCheckRuleDetailQueryDTO> SearchDetail(SearchParameters searchParameters)
        {

            return _baseDataEx.GetQueryModeList<operation_check_rule_detail, OperationCheckRuleDetailQueryDTO>(searchParameters, "", null, "PC");
        }

        public List<OperationRuleOrderFilterQueryDTO> GetOperationRuleDetailFilterQueryByParam(SearchParameters seachParameters) {
            return _baseDataEx.GetQueryModeList<operation_rule_order_filter, OperationRuleOrderFilterQueryDTO>(seachParameters, "", null, "PC");
        }
        public List<operation_rule_order_filter> GetOperationRuleDetailFilterList(string RuleId, List<decimal> LineIds) {
            return _crud.GetByQuery<operation_rule_order_filter>(n => n.OPERATION_RULE_ID == RuleId && LineIds.Contains(n.LINE_ID), true, false);
        }

        /// <summary>
        /// Runs the processor chosen for the order type and returns its per-order results. Through
        /// ids it hands back the comma-joined ids that passed; for example, OrderType "X" resolves
        /// the processor keyed "XDTO".
        /// </summary>
        public List<SyncResult> OperationRuleCheck(string ModuleName, string OperationName, string OrderIds,string OrderType, out string ids, List<ConditionItem> Filter = null)
        {
            // ids is set to the full input first. If no processor exists or the operation name is
            // empty, the early return leaves every order counted as passed, with an empty result
            // list.
            ids = OrderIds;
            var orderIdArr = OrderIds.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            IOperationLimitProcessor processor = _unity.Resolve<OperationRuleProcessorFactory>().CreateInstance($"{OrderType}DTO");
            if (processor == null || StringHelper.IsEmpty(OperationName))
            {
                return new List<SyncResult>();
            }
            var optionInfo = new OpertaionLimitInfo(ModuleName, OperationName, orderIdArr);
            // A null or empty filter list leaves the processor's default filter in place.
            if (!StringHelper.IsEmpty(Filter))
            {
                optionInfo.Filter = Filter;
            }
            processor.Init(optionInfo);
            var result = processor.Execute();
            ids = GetPassIds(result.Results, orderIdArr);
            // The pass list must be computed before this check, because the throw depends on it
            // being empty.
            SingleLimitInfoThrow(result, orderIdArr, ids);
            return result.Results;
        }

        /// <summary>
        /// Throws only when exactly one order was checked, none passed, and there is at least one
        /// result. The message is taken from the first result in the list. Batches of two or more
        /// never throw here; their failures are reported only through the results.
        /// </summary>
        private static void SingleLimitInfoThrow(OpertaionLimitResult limitResult,List<string> OrderIds,string outIds)
        {
            if(OrderIds.Count ==1 && outIds.IsNullOrEmpty() && !StringHelper.IsEmpty(limitResult.Results))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(limitResult.Results.FirstOrDefault().ERROR_MSG);
            }
        }

        /// <summary>
        /// Keeps the input order and drops every id that any result marks with IS_OK "N". For
        /// orders A,B,C where B fails, it returns "A,C"; if all fail, it returns an empty string.
        /// Result ids that are not in the input have no effect.
        /// </summary>
        private string GetPassIds(List<SyncResult> results,List<string> OrderIds)
        {
            var ErrorIds = results.Where(x => x.IS_OK == "N").Select(x => x.DATA_ID).ToList();
            if (!StringHelper.IsEmpty(ErrorIds))
            {
                var allowIds = OrderIds.Where(x => !ErrorIds.Contains(x)).Select(x => x).ToList();
                if (allowIds.Any())
                {
                    return string.Join(",", allowIds);
                }
                else
                    return string.Empty;
            }
            else
            {
                return string.Join(",", OrderIds);
            }
        }

        /// <summary>
        /// The projection to the DTO is part of the query, so only the mapped columns are read
        /// before ToList runs.
        /// </summary>
        public List<OperationCheckRuleRoleQueryDTO> GetOperationCheckRuleRole(SearchParameters seachParameters)
        {
            return _crud.GetQueryableByQuery<operation_check_rule_role>(seachParameters).Select(c => new OperationCheckRuleRoleQueryDTO()
            {
                OPERATION_RULE_ID = c.OPERATION_RULE_ID,
                LINE_ID = c.LINE_ID,
                RoleID = c.ROLE_ID,
                CREATED_BY = c.CREATED_BY,
                CREATED_DATE = c.CREATED_DATE,
                UPDATED_BY = c.UPDATED_BY,
                UPDATED_DATE = c.UPDATED_DATE
            }).ToList();

        }
        /// <summary>
        /// Links roles to a rule line, adding only those not already linked. Except also removes
        /// repeats inside the input, so with R1 already linked, "R1,R2,R2" inserts a single R2 row.
        /// The async batch insert is waited on synchronously, and the commit follows it.
        /// </summary>
        public bool SaveOperationCheckRuleRole(string ruleId, decimal lineId, string roleIds)
        {
            var addrangeRoleIds = roleIds.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            // The existing-link check filters only on rule id and line id, so a role already
            // linked to this line is skipped whatever its IS_ACTIVE value.
            var getExistRoleIds = _crud.GetByQuery<operation_check_rule_role>(c => c.OPERATION_RULE_ID == ruleId && c.LINE_ID == lineId, true).Select(c => c.ROLE_ID);
            addrangeRoleIds = addrangeRoleIds.Except(getExistRoleIds).ToList();
            var now = DateTime.Now;
            var operation_check_rule_rolelist = addrangeRoleIds.Select(c => new operation_check_rule_role()
            {
                GUID = CommonMethod.GenerateGUID(),
                WH_ID = _user.WHID,
                OPERATION_RULE_ID = ruleId,
                LINE_ID = lineId,
                ROLE_ID = c,
                IS_ACTIVE = "Y",
                CREATED_BY = _user.UserID,
                CREATED_DATE = now,
                UPDATED_DATE = now
            }).ToArray();
            _crud.BatchInsertAsync<operation_check_rule_role>(operation_check_rule_rolelist).GetAwaiter().GetResult();
            _unitofWork.Commit();
            return true;
        }
        /// <summary>
        /// Removes only the listed roles from this rule line; links to other lines or other rules
        /// are not touched.
        /// </summary>
        public bool DelOperationCheckRuleRole(string ruleId, decimal lineId, string roleIds)
        {
            var delIds = roleIds.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            _crud.BatchDelete<operation_check_rule_role>(c => c.OPERATION_RULE_ID == ruleId && c.LINE_ID == lineId && delIds.Contains(c.ROLE_ID));
            _unitofWork.Commit();
            return true;
        }


        /// <summary>
        /// IS_ACTIVE in the returned DTO is the constant "Y", not the stored column value.
        /// </summary>
        public List<OperationCheckRuleUserQueryDTO> GetOperationCheckRuleUser(SearchParameters seachParameters)
        {
            return _crud.GetQueryableByQuery<operation_check_rule_user>(seachParameters).Select(c => new OperationCheckRuleUserQueryDTO()
            {
                OPERATION_RULE_ID = c.OPERATION_RULE_ID,
                LINE_ID = c.LINE_ID,
                UserInfoId = c.USER_INFO_ID,
                IS_ACTIVE = "Y",
                CREATED_BY = c.CREATED_BY,
                CREATED_DATE = c.CREATED_DATE,
                UPDATED_BY = c.UPDATED_BY,
                UPDATED_DATE = c.UPDATED_DATE
            }).ToList();

        }
        /// <summary>
        /// Same add-only-new pattern as the role save, but the user ids are converted to int first.
        /// A non-numeric entry throws before anything is inserted, and repeated ids collapse to one
        /// row through Except.
        /// </summary>
        public bool SaveOperationCheckRuleUser(string ruleId, decimal lineId, string userIds)
        {

            var addrangeUserIds = userIds.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(c => Convert.ToInt32(c)).ToList();
            var getExistUserIds = _crud.GetByQuery<operation_check_rule_user>(c => c.OPERATION_RULE_ID == ruleId && c.LINE_ID == lineId, true).Select(c => c.USER_INFO_ID);
            addrangeUserIds = addrangeUserIds.Except(getExistUserIds).ToList();
            var now = DateTime.Now;
            var operation_check_rule_userlist = addrangeUserIds.Select(c => new operation_check_rule_user()
            {
                GUID = CommonMethod.GenerateGUID(),
                WH_ID = _user.WHID,
                OPERATION_RULE_ID = ruleId,
                LINE_ID = lineId,
                USER_INFO_ID = Convert.ToInt32(c),
                CREATED_BY = _user.UserID,
                CREATED_DATE = now,
                UPDATED_DATE = now
            }).ToArray();
            _crud.BatchInsertAsync<operation_check_rule_user>(operation_check_rule_userlist).GetAwaiter().GetResult();
            _unitofWork.Commit();
            return true;
        }
        /// <summary>
        /// Parses the ids as ints the same way as the save, then batch-deletes only those users'
        /// links on this rule line before committing.
        /// </summary>
        public bool DelOperationCheckRuleUser(string ruleId, decimal lineId, string userIds)
        {
            var delIds = userIds.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(c => Convert.ToInt32(c)).ToList();
            _crud.BatchDelete<operation_check_rule_user>(c => c.OPERATION_RULE_ID == ruleId && c.LINE_ID == lineId && delIds.Contains(c.USER_INFO_ID));
            _unitofWork.Commit();
            return true;
        }
    }
}
