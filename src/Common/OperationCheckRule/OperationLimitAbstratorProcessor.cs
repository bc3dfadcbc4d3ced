/*
 * Checks records of type T against per-owner operation check rules and returns a failure result
 * for each record a rule blocks. Execute loads the records through the subclass's GetData, groups
 * them by owner, resolves each owner's rule id from the owner cache, and then lazily loads the
 * rules, active details, filters, roles and users for those ids. For an owner whose rule is active
 * and has details for the current module and operation, the logged-in user is first matched
 * against the details' role and user rows: with no match every record of that owner fails,
 * otherwise the chosen delegate marks the records that meet each detail's filter conditions. Init
 * must run before Execute so ids, module and operation are set and cached rule lists are cleared.
 * Subclasses that call SetMultiTableMarker switch to per-table filtering through
 * GetUnPassCalibrationIds.
 */
using Microsoft.Extensions.Configuration;

using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonOptions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Infrastructure;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.ServiceEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.ConvertValue.ConstraintsValue;
using SCM.Contract.TMS7.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.SearchInput;
using SCM.WMS7.DTO.SearchInput.Basic;
using SCM.WMS7.DTO.SearchInput.TransferIn;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.CommonApi;
using SCM.WMS7.Service.Common.CommonApi.ModuleApi.BasicApi;
using SCM.WMS7.Service.Common.CommonApi.ModuleApi.PurchaseApi;
using SCM.WMS7.Service.Common.CommonApi.ModuleApi.SalesApi;
using SCM.WMS7.Service.Common.CommonApi.ModuleApi.WarehouseControlApi;
using SCM.WMS7.Service.Common.CommonApi.ModuleApi.WarehouseOutApi;
using SCM.WMS7.Service.Common.CommonApi.ModuleApi.WarehouseReceiveApi;
using SCM.WMS7.Service.Common.CommonApi.ModuleApi.WarehouseTransferApi;
using SCM.WMS7.Service.Common.CommonApi.ModuleApi.WarehouseTransferInApi;
using SCM.WMS7.Service.Common.CommonApi.ModuleApi.WarehouseTransferOutApi;
using SCM.WMS7.Service.Common.EmailConfigration;
using SCM.WMS7.Service.Common.MessageConfigration;
using SCM.WMS7.Service.Common.PrintStandardImplement;
using SCM.WMS7.Service.Common.PrintStandardImplement.CaiNiao;
using SCM.WMS7.Service.Common.PrintStandardImplement.CaiNiao.Models;
using SCM.WMS7.Service.Common.ValidatingRuleImplement;
using SCM.WMS7.Service.Common.WarehouseStockModification;
using SCM.WMS7.Service.Common.WarehouseStockModification.PublicImplement;
using SCM.WMS7.Service.Observer.BasicObserver;
using SCM.WMS7.Service.Observer.OperationCheckRuleObserver;
using SCM.WMS7.Service.ServiceImplement;
using SCM.WMS7.Service.ServiceImplement.Basic;
using SCM.WMS7.Service.ServiceImplement.PaperType;
using SCM.WMS7.Service.ServiceImplement.Print;
using SCM.WMS7.Service.ServiceImplement.Purchase;
using SCM.WMS7.Service.ServiceImplement.Sales;
using SCM.WMS7.Service.ServiceImplement.Warehouse;
using SCM.WMS7.Service.ServiceImplement.WarehouseControl;
using SCM.WMS7.Service.ServiceImplement.WarehouseOut;
using SCM.WMS7.Service.ServiceImplement.WarehouseReceive;
using SCM.WMS7.Service.ServiceImplement.WarehouseTransfer;
using SCM.WMS7.Service.ServiceImplement.WarehouseTransferIn;
using SCM.WMS7.Service.ServiceImplement.WarehouseTransferOut;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using static System.Net.Mime.MediaTypeNames;
using Quantum.Framework.WebApp;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    /// <summary>
    /// Subclasses supply IdField and GetData; T must expose properties with the names IdField and
    /// OwnerIdField, or CheckIdFieldExist or CheckOwnerFieldExist throws.
    /// </summary>
    public abstract class OperationLimitAbstratorProcessor<T> : IOperationLimitProcessor
            where T : class
    {
        protected IWmsWorkContext unity;
        protected CrudRepositoryBase repo;
        protected CacheOwnerInfo cacheOwnerInfo;
        /// <summary>
        /// Record ids set by Init and passed to GetData by Execute.
        /// </summary>
        protected List<string> ids;
        protected string operation;
        protected string operationCRName;
        protected string module;
        protected List<operation_check_rule> rules;
        protected List<operation_check_rule_detail> ruleDetails;
        protected List<operation_rule_order_filter> ruleFilterDetails;
        protected List<operation_check_rule_role> ruleRoleDetails;
        protected List<operation_check_rule_user> ruleUserDetails;
        /// <summary>
        /// Rule ids resolved from the grouped owners in PrepareDate; the lazy rule getters only
        /// query when this list is not reported empty by StringHelper.IsEmpty.
        /// </summary>
        protected List<string> ruleIds;
        /// <summary>
        /// Supplied by the constructor; Execute replaces its Results list on every call, so results
        /// from an earlier run are dropped.
        /// </summary>
        protected OpertaionLimitResult limitResult;
        protected bool IsMultiTable;
        protected List<ConditionItem> filter;

        /// <summary>
        /// When non-blank, each result uses this as DATA_ID and the record id as DATA_LINE_ID; when
        /// blank, the record id itself is DATA_ID.
        /// </summary>
        protected string orderId;
        protected dynamic order;

        /// <summary>
        /// Virtual so a subclass whose type stores the owner under another property name can
        /// override it.
        /// </summary>
        protected virtual string OwnerIdField { get { return "OWNER_ID"; } }

        /// <summary>
        /// Looked up by reflection on every access; null when T has no public property named
        /// IdField.
        /// </summary>
        protected PropertyInfo IdProperty { get { return typeof(T).GetProperty(IdField); } }

        protected PropertyInfo OwnerIdProperty { get { return typeof(T).GetProperty(OwnerIdField); } }

        protected abstract string IdField { get; }

        protected abstract List<T> GetData(List<string> ids);

        public OperationLimitAbstratorProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, OpertaionLimitResult opertaionLimitResult)
        {
            this.unity = unity;
            this.cacheOwnerInfo = cacheOwnerInfo;
            this.repo = repo;
            // False by default, so GetDelegate returns DealLimit unless a subclass calls
            // SetMultiTableMarker.
            this.IsMultiTable = false;
            this.limitResult = opertaionLimitResult;
        }

        protected void SetMultiTableMarker()
        {
            this.IsMultiTable = true;
        }

        /// <summary>
        /// Applies the conditions to the items held in each data's property <paramref name="propertyName"/>
        /// (one item, or a list when <paramref name="checkList"/>). Returns the data ids (IdField) of the
        /// data with a matching item, or, with <paramref name="field"/>, that field of the matching items.
        /// </summary>
        protected List<string> GetFilterIds<TItem>(IEnumerable<T> datas, string propertyName, QueryModel conditions, bool checkList = false, string field = null) where TItem : class
        {
            var result = new List<string>();
            var property = typeof(T).GetProperty(propertyName);
            if (property == null || datas == null)
            {
                return result;
            }
            var itemIdProperty = string.IsNullOrEmpty(field) ? null : typeof(TItem).GetProperty(field);
            foreach (var data in datas)
            {
                var value = property.GetValue(data);
                if (value == null)
                {
                    continue;
                }
                // In single-item mode a value that is not a TItem becomes null through the as cast
                // and is dropped by the null filter below, so that data counts as unmatched.
                var items = checkList ? (value as IEnumerable<TItem>) : new[] { value as TItem };
                // A null conditions argument is replaced by an empty QueryModel before the dynamic
                // Where is applied.
                var matched = items.Where(n => n != null).AsQueryable().Where(conditions ?? new QueryModel()).ToList();
                if (matched.Count == 0)
                {
                    continue;
                }
                if (itemIdProperty == null)
                {
                    // Without a field name the data's own id is recorded, once per data, however
                    // many of its items matched.
                    result.Add(Convert.ToString(IdProperty.GetValue(data)));
                }
                else
                {
                    result.AddRange(matched.Select(n => Convert.ToString(itemIdProperty.GetValue(n))));
                }
            }
            // Distinct because several matched items may carry the same field value, as in two
            // lines that both hold item "X" yielding "X" once.
            return result.Distinct().ToList();
        }

        protected List<operation_check_rule> Rules
        {
            get
            {
                if (rules == null && !StringHelper.IsEmpty(ruleIds))
                {
                    // Loaded once per Init and reused by every GetRule call; it stays null while
                    // ruleIds is empty.
                    rules = repo.GetByQuery<operation_check_rule>(r => ruleIds.Contains(r.OPERATION_RULE_ID ), true, true);
                }
                return rules;
            }
        }

        protected List<operation_check_rule_detail> RuleDtails
        {
            get
            {

                if (ruleDetails == null && !StringHelper.IsEmpty(ruleIds))
                {
                    // Only details with IS_ACTIVE "Y" are loaded, so inactive lines never limit
                    // anything.
                    ruleDetails = repo.GetByQuery<operation_check_rule_detail>(r => ruleIds.Contains(r.OPERATION_RULE_ID) && r.IS_ACTIVE.Equals("Y"), true, true);
                }
                return ruleDetails;
            }
        }

        protected List<operation_rule_order_filter> RuleFilterDetails
        {
            get
            {
                if (ruleFilterDetails == null && !StringHelper.IsEmpty(ruleIds))
                {
                    ruleFilterDetails = repo.GetByQuery<operation_rule_order_filter>(r => ruleIds.Contains(r.OPERATION_RULE_ID), true, true);
                }
                return ruleFilterDetails;
            }
        }
        protected List<operation_check_rule_role> RuleRoleDetails
        {
            get
            {
                if (ruleRoleDetails == null && !StringHelper.IsEmpty(ruleIds))
                {
                    ruleRoleDetails = repo.GetByQuery<operation_check_rule_role>(r => ruleIds.Contains(r.OPERATION_RULE_ID), true, true);
                }
                return ruleRoleDetails;
            }
        }
        protected List<operation_check_rule_user> RuleUserDetails
        {
            get
            {
                if (ruleUserDetails == null && !StringHelper.IsEmpty(ruleIds))
                {
                    ruleUserDetails = repo.GetByQuery<operation_check_rule_user>(r => ruleIds.Contains(r.OPERATION_RULE_ID), true, true);
                }
                return ruleUserDetails;
            }
        }

        /// <summary>
        /// Copies the request into fields read by Execute, GetRuleDetail and GetErrMsg; it has to
        /// be called before Execute.
        /// </summary>
        public void Init(OpertaionLimitInfo opertaionLimitInfo)
        {
            ids = opertaionLimitInfo.Ids;
            module = opertaionLimitInfo.Module;
            operation = opertaionLimitInfo.ActionName;
            operationCRName = opertaionLimitInfo.ActionCRName;
            filter = opertaionLimitInfo.Filter;
            orderId = opertaionLimitInfo.OrderId;
            order = opertaionLimitInfo.Order;

            // The cached rule lists are cleared so that a reused instance reloads them for the new
            // owners.
            rules = null;
            ruleDetails = null;
            ruleFilterDetails = null;
            ruleRoleDetails = null;
            ruleUserDetails = null;

        }

        /// <summary>
        /// Keys are the owner value converted to string; for example records with owners A, A, B
        /// give {"A": two records, "B": one record}, and a null owner becomes the empty-string key.
        /// </summary>
        protected Dictionary<string, List<T>> GroupData(List<T> data)
        {
            // Throws before grouping when T lacks the owner property, rather than failing inside
            // the lambda.
            CheckOwnerFieldExist();
            return data.GroupBy(n => Convert.ToString(OwnerIdProperty.GetValue(n))).ToDictionary(n => n.Key, n => n.ToList());
        }

        private void CheckOwnerFieldExist()
        {
            if (OwnerIdProperty == null)
            {
                throw new ArgumentException(string.Format("OperationLimitAbstratorProcessor_Check1".R(), typeof(T).Name, OwnerIdField));
            }
        }

        /// <summary>
        /// Adds the owners to the cache first so GetOwner can find them, then keeps only owners
        /// that have a non-empty OPERATION_RULE_ID; owners with no rule yield no id and are later
        /// skipped by GetRule.
        /// </summary>
        private void PrepareDate(List<string> ownerIds)
        {
            if (!StringHelper.IsEmpty(ownerIds))
            {
                cacheOwnerInfo.AddOwners(ownerIds.ToArray(), false);
                ruleIds = ownerIds.Select(s => cacheOwnerInfo.GetOwner(s, false)?.OPERATION_RULE_ID)
                       .Where(w => !string.IsNullOrEmpty(w))
                       .ToList();
            }
        }

        /// <summary>
        /// Both delegates share the OperationHandlingDelegate signature, so Execute can call either
        /// without knowing the mode.
        /// </summary>
        public OperationHandlingDelegate GetDelegate()
        {
            if (!IsMultiTable)
            {
                return DealLimit;
            }
            return MultiTableDealLimit;
        }

        public OpertaionLimitResult Execute()
        {
            // Owner grouping must precede PrepareDate because the owner keys are what produce
            // ruleIds.
            var groupedData = GroupData(GetData(ids));
            PrepareDate(groupedData.Keys.ToList());
            limitResult.Results = new List<SyncResult>();
            foreach (var item in groupedData)
            {
                string ownerId = item.Key;
                operation_check_rule rule = GetRule(ownerId);
                // Owners without a rule, or whose rule is not active "Y", add no results, so their
                // records are not reported.
                if (rule != null && rule.IS_ACTIVE == "Y")
                {
                    List<operation_check_rule_detail> itemRuleDetails = GetRuleDetail(rule.OPERATION_RULE_ID);
                    if (!StringHelper.IsEmpty(itemRuleDetails))
                    {
                        // Authority is checked once per owner against all of that owner's matching
                        // details.
                        var checkAuthority = OperationRuleCheckAuthority(itemRuleDetails);
                        if (!checkAuthority)
                        {
                            string errMsg = string.Format("OperationLimitAbstratorProcessor_Check2".R(), ("OPERATION_LIMIT_RULE".R()) + rule.OPERATION_RULE_ID);
                            // Every record of the owner fails with the same message; e.g. with
                            // orderId "O1" and record ids L1, L2 this yields (O1, L1) and (O1,
                            // L2).
                            var checkaRuleResults = item.Value.Select(n => Convert.ToString(IdProperty.GetValue(n)))
                                .Select(c => new SyncResult()
                                {
                                    DATA_ID = string.IsNullOrWhiteSpace(orderId) ? c : orderId,
                                    DATA_LINE_ID = string.IsNullOrWhiteSpace(orderId) ? null : c,
                                    IS_OK = "N",
                                    ERROR_MSG = errMsg
                                }).ToList();
                            limitResult.Results.AddRange(checkaRuleResults);
                        }
                        else
                        {
                            // When the user is covered, only records matched by the detail filters
                            // produce failures.
                            limitResult.Results.AddRange(GetDelegate().Invoke(item.Value, itemRuleDetails));
                        }
                    }
                }
            }
            return limitResult;

        }
        /// <summary>
        /// Returns true at the first detail that admits the user: a detail with no role and no user
        /// rows admits anyone, one with only users needs the user's id, one with only roles needs
        /// one of the user's roles, and one with both needs a role and the user id. For example,
        /// roles {R1} plus users {U9} reject user U9 unless U9 also holds R1. False only when no
        /// detail admits the user.
        /// </summary>
        private bool OperationRuleCheckAuthority(List<operation_check_rule_detail> ruleDetails)
        {
            var _user = UserContext.GetLoginUser();

            foreach (var ruleDetail in ruleDetails)
            {
                var currentrole = RuleRoleDetails.Where(x =>
                x.OPERATION_RULE_ID == ruleDetail.OPERATION_RULE_ID
                && x.LINE_ID == ruleDetail.LINE_ID);
                var currentuser = RuleUserDetails.Where(x =>
                    x.OPERATION_RULE_ID == ruleDetail.OPERATION_RULE_ID
                    && x.LINE_ID == ruleDetail.LINE_ID);

                if (!currentrole.Any() && !currentuser.Any())
                {
                    return true;
                }
                else if (!currentrole.Any() && currentuser.Any())
                {
                    if (currentuser.Any(c => c.USER_INFO_ID == _user.UserInfoId)) { return true; }

                }

                else if (!currentuser.Any() && currentrole.Any())
                {
                    if (currentrole.Any(c => _user.RoleIDs.Contains(c.ROLE_ID))) { return true; }

                }
                else if (currentrole.Any() && currentuser.Any())
                {
                    if (currentrole.Any(c => _user.RoleIDs.Contains(c.ROLE_ID)))
                    {
                        if (currentuser.Any(c => c.USER_INFO_ID == _user.UserInfoId)) { return true; }
                    }
                }
            }

            return false;


        }
        /// <summary>
        /// Details are handled in order, and records limited by an earlier detail are excluded from
        /// later ones, so each record is reported once with the message of the first detail that
        /// matched it.
        /// </summary>
        private List<SyncResult> DealLimit(List<T> data, List<operation_check_rule_detail> details)
        {
            List<SyncResult> results = new List<SyncResult>();
            List<T> allLimitedData = new List<T>();
            foreach (var ruleDetail in details)
            {
                var filters = RuleFilterDetails.Where(x => x.OPERATION_RULE_ID == ruleDetail.OPERATION_RULE_ID
                && x.LINE_ID == ruleDetail.LINE_ID).ToList();
                // The detail's filter rows are joined into one QueryModel; a null result falls
                // back to an empty QueryModel below.
                var whereQuery = BuildConditions(filters);

                CheckIdFieldExist();
                List<T> limitedData = null;
                try
                {
                    limitedData = data.Where(n => !allLimitedData.Contains(n)).AsQueryable().Where(whereQuery ?? new QueryModel()).ToList();
                }
                catch (Exception)
                {
                    // Any failure while evaluating the dynamic query is replaced by a
                    // BusinessException naming the filter fields and T's type name.
                    throw new BusinessException(string.Format("OperationLimitAbstratorProcessor_Check3".R(), filters.Select(s => s.FILTER_FIELD).Plain(","), typeof(T).Name));
                }

                allLimitedData.AddRange(limitedData);

                var limitedIds = limitedData.Select(n => Convert.ToString(IdProperty.GetValue(n))).ToList();

                if (!StringHelper.IsEmpty(limitedIds))
                {
                    results.AddRange(
                        limitedIds.Select(s => new SyncResult
                        {
                            IS_OK = "N",
                            DATA_ID = string.IsNullOrWhiteSpace(orderId) ? s : orderId,
                            DATA_LINE_ID = string.IsNullOrWhiteSpace(orderId) ? null : s,
                            ERROR_MSG = GetErrMsg(ruleDetail, filters)
                        }));
                }
            }

            return results;
        }
        /// <summary>
        /// Filters of a detail are grouped by FILTER_TABLE; each group becomes conditions passed
        /// with the table name to GetUnPassCalibrationIds, and the ids it returns are mapped back
        /// to records of T.
        /// </summary>
        protected List<SyncResult> MultiTableDealLimit(List<T> data, List<operation_check_rule_detail> details)
        {
            List<SyncResult> results = new List<SyncResult>();
            List<T> allLimitedData = new List<T>();
            foreach (var ruleDetail in details)
            {
                List<T> limitedData = new List<T>();

                var filters = RuleFilterDetails.Where(x => x.OPERATION_RULE_ID == ruleDetail.OPERATION_RULE_ID
                && x.LINE_ID == ruleDetail.LINE_ID).ToList();

                CheckIdFieldExist();


                if (StringHelper.IsEmpty(filters))
                {
                    // A detail without filter rows runs an empty QueryModel over every record not
                    // yet limited by an earlier detail.
                    limitedData = data.Where(n => !allLimitedData.Contains(n)).AsQueryable().Where(new QueryModel()).ToList();
                }
                else
                {
                    foreach (var item in filters.GroupBy(x => x.FILTER_TABLE))
                    {
                        try
                        {
                            var whereQuery = BuildConditions(item.Select(x => x).ToList());
                            // Records already taken by an earlier detail or by an earlier table
                            // group of this detail are not passed to the subclass again.
                            var filterIds = GetUnPassCalibrationIds(data.Where(n => !allLimitedData.Contains(n) && !limitedData.Contains(n)), item.Key, whereQuery);
                            if (StringHelper.IsEmpty(filterIds))
                                continue;

                            // Matching is by id string, so returned ids that are not ids of
                            // records in data add nothing.
                            limitedData.AddRange(data.Where(x => filterIds.Contains(Convert.ToString(IdProperty.GetValue(x)))));
                        }
                        catch (Exception e)
                        {
                            // The original exception is logged before being replaced, so its
                            // detail is kept in the log only.
                            LogExExt.LogError(e);
                            throw new BusinessException(string.Format("OperationLimitAbstratorProcessor_Check3".R(), filters.Select(s => s.FILTER_FIELD).Plain(","), typeof(T).Name));
                        }

                    }


                }

                allLimitedData.AddRange(limitedData);

                // Distinct because several table groups can add the same record, and each id
                // should yield a single result.
                var limitedIds = limitedData.Select(n => Convert.ToString(IdProperty.GetValue(n))).Distinct().ToList();

                if (!StringHelper.IsEmpty(limitedIds))
                {
                    results.AddRange(
                        limitedIds.Select(s => new SyncResult
                        {
                            IS_OK = "N",
                            DATA_ID = string.IsNullOrWhiteSpace(orderId) ? s : orderId,
                            DATA_LINE_ID = string.IsNullOrWhiteSpace(orderId) ? null : s,
                            ERROR_MSG = GetErrMsg(ruleDetail, filters)
                        }));
                }
            }

            return results;
        }

        /// <summary>
        /// The base returns no ids, so in multi-table mode without an override only detail lines
        /// with no filters limit anything.
        /// </summary>
        protected virtual List<string> GetUnPassCalibrationIds(IEnumerable<T> datas, string tableName, QueryModel conditions)
        {
            return new List<string>();
        }

        private void CheckIdFieldExist()
        {
            if (IdProperty == null)
            {
                // Raised when T has no public property named IdField, before any id is read.
                throw new ArgumentException(typeof(T).Name + "不包ID字段[" + IdField + "]");
            }
        }

        private operation_check_rule GetRule(string ownerId)
        {
            // Matches the rule whose id equals the owner's cached rule id; returns null when Rules
            // was never loaded.
            return Rules?.FirstOrDefault(f => f.OPERATION_RULE_ID == cacheOwnerInfo.GetOwner(ownerId, false)?.OPERATION_RULE_ID);
        }
        private List<operation_check_rule_detail> GetRuleDetail(string operationRuleId)
        {
            // OPERATION_NAME holds comma-separated names compared exactly; "Audit,Cancel" matches
            // operation "Cancel", but "Audit, Cancel" would not, because of the space left by
            // Split.
            return RuleDtails?.Where(w => w.OPERATION_RULE_ID == operationRuleId
                                    && w.MODULE_NAME == module
                                    && !string.IsNullOrEmpty(w.OPERATION_NAME)
                                    && w.OPERATION_NAME.Split(',').Contains(operation)).ToList();
        }

        protected QueryModel BuildConditions(List<operation_rule_order_filter> filters)
        {
            // Filters go through the same constraint conversion as GetErrMsg, so a message
            // template and its query use identical constraints.
            return BuildConstraints(filters).ToRuleSetValue(false).ToSearchQuery();
        }

        private List<constraints_detail> BuildConstraints(List<operation_rule_order_filter> orderFilter)
        {
            // Each filter row maps field by field to a constraints_detail; LOGIC becomes
            // CONDITIONS and FILTER_VALUE becomes VALUE.
            return orderFilter.Select(s => new constraints_detail
            {
                TABLE_FIELD = s.FILTER_FIELD,
                GROUP = s.GROUP,
                CONDITIONS = s.LOGIC,
                OPERATOR = s.OPERATOR,
                VALUE = s.FILTER_VALUE
            }).ToList();
        }

        /// <summary>
        /// A custom message wins, then a detail without a template gets the generic text plus the
        /// translated operation name (operationCRName, then operation), then a template is returned
        /// as is without filters or filled from the filter constraints.
        /// </summary>
        protected string GetErrMsg(operation_check_rule_detail ruleDetailitem, List<operation_rule_order_filter> filters = null, String CustomizeMsg = null)
        {
            if (CustomizeMsg.IsNotNullOrEmpty())
                return "LIMIT_RULE_NOT_ALLOWED_OPERATION".R() + ":" + CustomizeMsg;
            if (string.IsNullOrEmpty(ruleDetailitem.TEMPLATE_MSG))
            {
                return "LIMIT_RULE_NOT_ALLOWED_OPERATION".R() + ":" + (operationCRName ?? operation ?? "").R();
            }
            else
            {
                if (StringHelper.IsEmpty(filters))
                {
                    return ruleDetailitem.TEMPLATE_MSG;
                }
                else
                {
                    return CommonMethod.ConstraintsErrTemplateReplace(BuildConstraints(filters).ToRuleSetValue(false), ruleDetailitem.TEMPLATE_MSG, string.Empty, operation);
                }
            }
        }

        /// <summary>
        /// Signature shared by DealLimit and MultiTableDealLimit: the records of one owner and that
        /// owner's matching details in, failure results out.
        /// </summary>
        public delegate List<SyncResult> OperationHandlingDelegate(List<T> data, List<operation_check_rule_detail> details);
    }
}
