/*
 * Declares option classes for replenishment and task control, and a service that keeps operation
 * check rules and their detail, order-filter, role and user rows. Writes go through
 * CrudRepositoryBase and take effect when the unit of work commits. Save checks the ID and name,
 * then creates or edits by whether the rule already exists, and commits once. Create and Edit do
 * not commit themselves. The delete methods remove child rows before their parents and commit.
 * DeleteDetail and DeleteRules then clear the cached tables they touched. Queries either go
 * through BaseDataServiceEx or project repository queries into query DTOs.
 */
using Autofac.Core.Registration;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Utility;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Wave.OperationCheckRule.OperationCheckSource;
using SCM.WMS7.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.Service.Common.PrintTemplate;
using Quantum.FrameWorkCore.ExceptionEx.Model;
using Quantum.FrameWorkCore.EFEx.SqlExpress;
using System.Linq.Expressions;
#nullable disable
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Groups an owner, SKU and location with a sku_replenishment setting and the vinventory rows
    /// found for them.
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
    /// 校验规则服务
    /// </summary>
    public class OperationCheckRuleService : BaseService, IOperationCheckRuleService
    {
        private BaseDataServiceEx _baseDataEx;

        private CrudRepositoryBase _crud;

        private UnitOfWork<scmwmsContext> _unitofWork;

        private IWmsWorkContext _unity;

        private DTO_LOGIN_USER_INFO _user;

        public OperationCheckRuleService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
            _unity = unity;
            // The login user is read once, when the service is built, not on each call.
            _user = UserContext.GetLoginUser();
        }

        /// <summary>
        /// Maps the DTO onto a new entity, fills common model data, queues the insert and notifies
        /// the unit of work; the commit is left to the caller, as Save does.
        /// </summary>
        public void Create(OperationCheckRuleEditDTO ruleDTO)
        {
            operation_check_rule rule = new operation_check_rule();
            WmsAutoMapper.Mapper.Map(ruleDTO, rule);
            CommonMethod.AutoFillModelData(rule, _unity);
            _crud.Insert(rule);
            _unitofWork.Notify(_unity, new List<object>() { rule });
        }

        /// <summary>
        /// Expects the entity already loaded for this rule, as Save passes it, so the mapped values
        /// overwrite its fields before the update.
        /// </summary>
        public void Edit(OperationCheckRuleEditDTO ruleDTO, operation_check_rule rule)
        {
            WmsAutoMapper.Mapper.Map(ruleDTO, rule);
            CommonMethod.AutoFillModelData(rule, _unity);
            _crud.Update(rule);
            _unitofWork.Notify(_unity, new List<object>() { rule });
        }

        /// <summary>
        /// Both the rule ID and the rule name must be non-empty; Save calls this before any read or
        /// write.
        /// </summary>
        private void CheckReqired(OperationCheckRuleEditDTO rule)
        {
            if (string.IsNullOrEmpty(rule.OPERATION_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("OPERATION_RULE_ID")));
            }
            if (string.IsNullOrEmpty(rule.OPERATION_RULE_NAME))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("OPERATION_RULE_NAME")));
            }
        }

        public bool DeleteDetail(string ruleId, string LineIds)
        {
            //给定行数
            List<decimal> lineidlist = LineIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
            // Order filters for the lines are deleted before the detail rows, and both deletes go
            // out in the one Commit that follows.
            _crud.Delete<operation_rule_order_filter>(d => d.OPERATION_RULE_ID == ruleId && lineidlist.Contains(d.LINE_ID));
            _crud.Delete<operation_check_rule_detail>(d => d.OPERATION_RULE_ID == ruleId && lineidlist.Contains(d.LINE_ID));
            _unitofWork.Commit();
            // Caches are cleared only after the commit, so a failed commit leaves them in place.
            CacheMethod.ClearCache<operation_check_rule_detail>(true, null);
            CacheMethod.ClearCache<operation_rule_order_filter>(true, null);
            return true;
        }

        /// <summary>
        /// Unlike DeleteDetail, this touches only the detail table of the rule and clears no cache.
        /// </summary>
        public bool DeleteDetails(string ruleId)
        {
            _crud.Delete<operation_check_rule_detail>(d => d.OPERATION_RULE_ID == ruleId);
            _unitofWork.Commit();
            return true;
        }

        public OperationCheckRuleEditDTO Get(string ruleId)
        {
            return this._baseDataEx.GetEditModel<operation_check_rule, OperationCheckRuleEditDTO>(ruleId);
        }
        public operation_check_rule GetById(string ruleId)
        {
            // Returns the rule by its key; Save treats a null result as a new rule.
            return _crud.GetByID<operation_check_rule>(new object[] { ruleId });
        }

        public OperationCheckRuleDetailEditDTO GetDetail(string ruleId, string LineId)
        {
            OperationCheckRuleDetailEditDTO detail = new OperationCheckRuleDetailEditDTO();
            // LineId must parse as a decimal, since the detail key is the rule ID plus a decimal
            // line number.
            WmsAutoMapper.Mapper.Map(_crud.GetByID<operation_check_rule_detail>(ruleId, decimal.Parse(LineId)), detail);
            return detail;
        }

        public List<operation_check_rule_detail> GetDetails(string ruleId)
        {
            // Only detail rows with IS_ACTIVE equal to "Y" are returned.
            return _crud.GetByQuery<operation_check_rule_detail>(n => n.OPERATION_RULE_ID == ruleId && n.IS_ACTIVE.Equals("Y"));
        }

        /// <summary>
        /// Create and Edit only queue changes, so the single Commit below writes the rule either
        /// way.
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
        /// Deletes filters, then details, then the rules themselves, all for every given ID, in one
        /// commit; the three caches are cleared afterwards.
        /// </summary>
        public bool DeleteRules(List<string> ruleIds)
        {
            _crud.Delete<operation_rule_order_filter>(d => ruleIds.Contains(d.OPERATION_RULE_ID));
            _crud.Delete<operation_check_rule_detail>(d => ruleIds.Contains(d.OPERATION_RULE_ID));
            _crud.Delete<operation_check_rule>(d => ruleIds.Contains(d.OPERATION_RULE_ID));
            _unitofWork.Commit();
            CacheMethod.ClearCache<operation_check_rule>(true, null);
            CacheMethod.ClearCache<operation_check_rule_detail>(true, null);
            CacheMethod.ClearCache<operation_rule_order_filter>(true, null);
            return true;
        }

        public List<OperationCheckRuleQueryDTO> Search(SearchParameters searchParameters)
        {
            return this._baseDataEx.GetQueryModeList<operation_check_rule, OperationCheckRuleQueryDTO>(searchParameters, "", null, "PC");
        }

        public List<OperationCheckRuleDetailQueryDTO> SearchDetail(SearchParameters searchParameters)
        {
            return this._baseDataEx.GetQueryModeList<operation_check_rule_detail, OperationCheckRuleDetailQueryDTO>(searchParameters, "", null, "PC");

        }

        public List<OperationRuleOrderFilterQueryDTO> GetOperationRuleDetailFilterQueryByParam(SearchParameters seachParameters)
        {
            return this._baseDataEx.GetQueryModeList<operation_rule_order_filter, OperationRuleOrderFilterQueryDTO>(seachParameters, "", null, "PC");
        }

        public List<operation_rule_order_filter> GetOperationRuleDetailFilterList(string RuleId, List<decimal> LineIds)
        {
            return _crud.GetByQuery<operation_rule_order_filter>(n => n.OPERATION_RULE_ID == RuleId && LineIds.Contains(n.LINE_ID));
        }


        /// <summary>
        /// Throws the first result's ERROR_MSG only when there is exactly one order, outIds is null
        /// or empty, and the limit result holds at least one entry.
        /// </summary>
        private static void SingleLimitInfoThrow(OpertaionLimitResult limitResult, List<string> OrderIds, string outIds)
        {
            if (OrderIds.Count == 1 && outIds.IsNullOrEmpty() && !StringHelper.IsEmpty(limitResult.Results))
            {
                throw new BusinessException(limitResult.Results.FirstOrDefault().ERROR_MSG);
            }
        }

        /// <summary>
        /// Returns the order IDs with no failed result, comma-joined: OrderIds [A, B, C] with B
        /// marked IS_OK "N" gives "A,C"; if every order failed it gives "", and with no failures
        /// every ID is returned.
        /// </summary>
        private string GetPassIds(List<SyncResult> results, List<string> OrderIds)
        {
            // Only results whose IS_OK is exactly "N" count as failures.
            List<string> ErrorIds = results.Where(x => x.IS_OK == "N").Select(x => x.DATA_ID).ToList();
            if (!StringHelper.IsEmpty(ErrorIds))
            {
                List<string> passIds = OrderIds.Where(x => !ErrorIds.Contains(x)).Select(x => x).ToList();
                if (passIds.Any())
                {
                    return string.Join(",", passIds);
                }
                return string.Empty;
            }
            else
            {
                return string.Join(",", OrderIds);
            }
        }

        /// <summary>
        /// Projects the role rows matched by the search into query DTOs, copying the key, role ID
        /// and audit fields.
        /// </summary>
        public List<OperationCheckRuleRoleQueryDTO> GetOperationCheckRuleRole(SearchParameters seachParameters)
        {
            return this._crud.GetQueryableByQuery<operation_check_rule_role>(seachParameters)
                .Select(c => new OperationCheckRuleRoleQueryDTO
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

        public List<OperationCheckRuleUserQueryDTO> GetOperationCheckRuleUser(SearchParameters seachParameters)
        {
            // Every returned row gets IS_ACTIVE "Y", whatever the stored row holds.
            return this._crud.GetQueryableByQuery<operation_check_rule_user>(seachParameters)
                .Select(c => new OperationCheckRuleUserQueryDTO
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
    }
}
