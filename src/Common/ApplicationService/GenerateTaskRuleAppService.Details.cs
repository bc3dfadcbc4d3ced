/*
 * Manages the detail lines of task-generation rules and the location, order, customer, SKU and
 * outbound constraints each line can link to, using the container, unit-of-work wrapper and Commit
 * from AppServiceBase. Create and edit first let GenerateTaskRuleService load and check the rule.
 * CreateContraints then turns each non-empty JSON constraint value on the DTO into a constraint
 * header plus details and writes the new ids back before the line is saved. Editing first deletes
 * every constraint the line referenced, so edits rebuild constraints instead of patching them. The
 * delete methods work item by item and collect failures.
 */
using FunctionStatusProxyService;
using Newtonsoft.Json;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Setting;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Rule Service which is interface for controller
    /// </summary>
    public class GenerateTaskRuleAppService : AppServiceBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GenerateTaskRuleAppService" /> class.
        /// </summary>
        /// <param name="unity"><see cref="IWmsWorkContext"/>UnityContainer which contains all objects</see> </param>
        /// <param name="unitOfWork"> <see cref="UnitOfWork<TDbContext>"/> </see></param>
        public GenerateTaskRuleAppService(IWmsWorkContext unity,
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork,
            UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap) { }

        #region CreateDetail 创建生成规则详情
        public void CreateDetailAsPossible(GenerateTaskRuleDetailEditDTO data)
        {
            // Locks on the operation name and the rule id, after setting the current warehouse, so
            // concurrent adds to one rule do not receive the same next line number; the using
            // block disposes the lock proxy.
            using (
                QuantumLockManagerProxy lockManager = QuantumLockManagerProxy.GetQuantumLockManager<GenerateTaskRuleOperationDesc>(
                        "GenerateTaskRuleAddDetail",
                        data.GENERATE_TASK_RULE_ID,
                    null,
                    QuantumLockManagerProxy.LockCondition.RetryOneTimes)) 
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                lockManager.Lock();
                var constraintService = this.Unity.Resolve<ConstraintService>();
                var service = this.Unity.Resolve<GenerateTaskRuleService>();

                UnitOfWorkWrap.ProhibitCommit();
                // CheckDataExist, Rule and NextLineId are used only after Init has been given the
                // rule id.
                service.Init(data.GENERATE_TASK_RULE_ID);
                service.CheckDataExist();
                var nextLineId = Convert.ToInt32(service.NextLineId);

                // Constraints are created first so their ids are already on the DTO when
                // CreateDetail stores the line.
                CreateContraints(data, service.Rule, nextLineId);
                service.CreateDetail(data);

                // One Commit saves the constraints and the line written after ProhibitCommit.
                this.Commit();
            } 
        }
        #endregion

        #region EditDetail 修改生成规则详情
        /// <summary>
        /// Replaces all constraints of an existing line: the ids on the DTO are deleted, cleared
        /// and recreated from the JSON values under the same line number, then the line is updated.
        /// Any exception is logged in full and rethrown to the caller.
        /// </summary>
        public void EditDetailAsPossible(GenerateTaskRuleDetailEditDTO data)
        {
            try
            {
                UnitOfWorkWrap.ProhibitCommit();
                var service = this.Unity.Resolve<GenerateTaskRuleService>();
                var constraintService = this.Unity.Resolve<ConstraintService>();
                service.Init(data.GENERATE_TASK_RULE_ID);
                service.CheckDataExist();
                var lineId = Convert.ToInt32(data.LINE_ID);

                // Blank ids are filtered out, so a line with only location and SKU constraints
                // deletes just those two.
                var list = new List<string> { data.LOCATION_CONSTRAINT_ID, data.CUSTOMER_CONSTRAINT_ID, data.ORDER_CONSTRAINT_ID, data.SKU_CONSTRAINT_ID, data.OUTBOUND_CONSTRAINT_ID };

                DeleteConstraints(list.Where(w => !string.IsNullOrWhiteSpace(w)).ToList());
                // Cleared so that a category whose JSON value is now empty or "[]" ends up with no
                // constraint id on the saved line.
                data.LOCATION_CONSTRAINT_ID = data.CUSTOMER_CONSTRAINT_ID = data.ORDER_CONSTRAINT_ID = data.SKU_CONSTRAINT_ID = data.OUTBOUND_CONSTRAINT_ID = null;

                CreateContraints(data, service.Rule, lineId);
                service.EditDetail(data);

                this.Commit();
            }
            catch (Exception ex)
            {

                LogExExt.LogFullException("任务生成规则创建失败:", ex);
                throw;
            }
        }
        #endregion

        #region Create 创建约束
        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="data"></param>
        /// <param name="rule"></param>
        /// <param name="lineId"></param>
        private void CreateContraints(GenerateTaskRuleDetailEditDTO data, generate_task_rule rule, int lineId)
        {
            var constraintService = this.Unity.Resolve<ConstraintService>();

            #region 生成目的地库位时且选择该字段创建--创建目的地库位约束
            if (!string.IsNullOrEmpty(data.LocationContraintValue) && !"[]".Equals(data.LocationContraintValue))
            {
                // Ids are built from a category prefix, the rule id and the line number.
                string constraintId = constraintService.GenerateConstraintId("GTR-LOC",
                   rule.GENERATE_TASK_RULE_ID,
                   lineId);
                // All location entries get the fixed table name LOCATION.
                CreateContraint(constraintId, data.LocationContraintValue, "LOCATION");
                data.LOCATION_CONSTRAINT_ID = constraintId;
            }
            #endregion

            #region 生成目的地库位时且选择该字段创建--创建波次单约束
            if (!string.IsNullOrEmpty(data.OrderContraintValue) && !"[]".Equals(data.OrderContraintValue))
            {
                string constraintId = constraintService.GenerateConstraintId("GTR-ORD",
                   rule.GENERATE_TASK_RULE_ID,
                   lineId);

                var odTableFields = new[] {
                    typeof(SCM.WMS7.Model.Models.shipping_order),
                    typeof(SCM.WMS7.Model.Models.shipping_trade_partner),
                    typeof(SCM.WMS7.Model.Models.shipping_transport),
                    typeof(SCM.WMS7.Model.Models.shipping_udf),
                    };
                // The empty table name is ignored because a type list is passed; each field's
                // table is resolved against the four shipping models.
                CreateContraint(constraintId, data.OrderContraintValue, "", odTableFields);
                data.ORDER_CONSTRAINT_ID = constraintId;
            }
            #endregion

            #region 生成目的地库位时且选择该字段创建--创建客户约束
            if (!string.IsNullOrEmpty(data.CustomerContraintValue) && !"[]".Equals(data.CustomerContraintValue))
            {
                string constraintId = constraintService.GenerateConstraintId("GTR-CUS",
                    rule.GENERATE_TASK_RULE_ID,
                    lineId);
                CreateContraint(constraintId, data.CustomerContraintValue, "CUSTOMER");
                data.CUSTOMER_CONSTRAINT_ID = constraintId;
            }
            #endregion

            #region 生成目的地库位时且选择该字段创建--创建商品约束
            if (!string.IsNullOrEmpty(data.SkuContraintValue) && !"[]".Equals(data.SkuContraintValue))
            {
                string constraintId = constraintService.GenerateConstraintId("GTR-SKU",
                    rule.GENERATE_TASK_RULE_ID,
                    lineId);

                // SKU fields are resolved against six SKU-related model types.
                var skuTableFields = new[] { typeof(SCM.WMS7.Model.Models.sku), typeof(SCM.WMS7.Model.Models.sku_udf), typeof(SCM.WMS7.Model.Models.sku_rule), typeof(SCM.WMS7.Model.Models.sku_barcode), typeof(SCM.WMS7.Model.Models.sku_alias), typeof(SCM.WMS7.Model.Models.sku_loc) };
                CreateContraint(constraintId, data.SkuContraintValue, "", skuTableFields);
                data.SKU_CONSTRAINT_ID = constraintId;
            }
            #endregion

            #region 生成目的地库位时且选择该字段创建--创建出库单约束
            if (!string.IsNullOrEmpty(data.OuntBoundContraintValue) && !"[]".Equals(data.OuntBoundContraintValue))
            {
                // Outbound constraints point at a shipping detail table chosen by the rule's
                // execution mode, one table for each of the three modes listed.
                Dictionary<ExcuteMode, string> dictionary = new Dictionary<ExcuteMode, string>()
                                                                { 
                                                                    {ExcuteMode.拣货模式 , "SHIPPING_PICK_DETAIL"}, 
                                                                    {ExcuteMode.加工模式 , "SHIPPING_STOCKUP_DETAIL"}, 
                                                                    {ExcuteMode.预配模式 , "SHIPPING_PREALLOCATE_DETAIL"}
                                                                };

                string constraintId = constraintService.GenerateConstraintId("GTR-OUT",
                    rule.GENERATE_TASK_RULE_ID,
                    lineId);
                // An execution mode that does not convert to one of the three keys throws here,
                // before the outbound constraint is created.
                CreateContraint(constraintId, data.OuntBoundContraintValue, dictionary[rule.EXCUTE_MODE.ToEnum<ExcuteMode>().Value]);
                data.OUTBOUND_CONSTRAINT_ID = constraintId;
            }
            #endregion
        }
        #endregion

        #region Delete 删除
        /// <summary>
        /// 尽可能删除规则
        /// </summary>
        /// <param name="ids">规则编号组</param>
        /// <returns>返回结果集合</returns>
        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            // Deletes each rule, its lines and every constraint those lines reference. Only the
            // first successful id adds a Y entry, which has no DATA_ID, and each failure adds N
            // with its id and message: for ids r1, r2, r3 where r2 fails, the list is Y, N(r2).
            var service = this.Unity.Resolve<GenerateTaskRuleService>();
            var results = new List<SyncResult>();
            bool isAddSuccess = false;
            foreach (var id in ids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    service.Init(id);
                    service.Delete();
                    // Lines are read before DeleteDetails removes them, so their constraint ids
                    // are still available.
                    var details = service.GetDetails(id);
                    if (!details.IsEmpty())
                    {
                        service.DeleteDetails(id);
                        // Each line's five constraint ids are joined with commas and split again
                        // with empty entries removed, so null or empty ids drop out; a key of
                        // "A,,B" yields A and B.
                        var delConstraintIds = details.Select(s => CommonMethod.GenerateUniqueKey(new[] {
                            s.LOCATION_CONSTRAINT_ID,
                            s.OUTBOUND_CONSTRAINT_ID,
                            s.SKU_CONSTRAINT_ID,
                            s.CUSTOMER_CONSTRAINT_ID,
                            s.ORDER_CONSTRAINT_ID
                        }, ","))
                        .SelectMany(s => s.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                        .ToList();
                        DeleteConstraints(delConstraintIds);
                    }
                    this.Commit();
                    if (!isAddSuccess)
                    {
                        results.Add(new SyncResult { IS_OK = "Y" });
                        isAddSuccess = true;
                    }
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult { IS_OK = "N", DATA_ID = id, ERROR_MSG = ex.Message });
                }
            }
            return results;
        }

        /// <summary>
        /// 删除规则详情
        /// </summary>
        /// <param name="id">规则编号</param>
        /// <param name="lineIds">行号编码</param>
        public void DeleteDetailAsPossible(string id, List<decimal> lineIds)
        {
            // Deletes the given line numbers of one rule with their constraints, one try block per
            // line; results are collected as in DeleteAsPossible, with failures carrying the rule
            // id rather than the line number.
            var service = this.Unity.Resolve<GenerateTaskRuleService>();
            var results = new List<SyncResult>();
            bool isAddSuccess = false;
            foreach (var lineId in lineIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    service.DeleteDetail(id, lineId);
                    // service.Detail is read after DeleteDetail, so the constraint ids come from
                    // the line that call worked on.
                    var delConstraintIds = CommonMethod.GenerateUniqueKey(new[] {
                        service.Detail.SKU_CONSTRAINT_ID,
                        service.Detail.ORDER_CONSTRAINT_ID,
                        service.Detail.CUSTOMER_CONSTRAINT_ID,
                        service.Detail.LOCATION_CONSTRAINT_ID,
                        service.Detail.OUTBOUND_CONSTRAINT_ID
                    }, ",")
                        .Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)
                        .ToList();
                    DeleteConstraints(delConstraintIds);
                    this.Commit();
                    if (!isAddSuccess)
                    {
                        results.Add(new SyncResult { IS_OK = "Y" });
                        isAddSuccess = true;
                    }
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult { IS_OK = "N", DATA_ID = id, ERROR_MSG = ex.Message });
                }
            }
        }

        /// <summary>
        /// 删除约束
        /// </summary>
        /// <param name="constraintIds">规则编组</param>
        private void DeleteConstraints(List<string> constraintIds)
        {
            // An empty list needs no work; otherwise each constraint's header and then its details
            // are deleted.
            if (constraintIds.IsEmpty())
            {
                return;
            }
            var contraintService = this.Unity.Resolve<ConstraintService>();
            constraintIds.ForEach(f =>
            {
                contraintService.Delete(f);
                contraintService.DeleteDetails(f);
            });
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// 创建相应的约束
        /// </summary>
        /// <param name="constraintId">约束编号</param>
        /// <param name="constraintDetailsVal">约束值</param>
        /// <param name="tableName">表名称</param>
        /// <param name="types">类型集合</param>
        private void CreateContraint(string constraintId, string constraintDetailsVal, string tableName, Type[] types = null)
        {
            // Deserializes the JSON array into ConstraintSetValue items, fills each item's table
            // name, then builds the details and header under the given id and creates the header
            // before the details.
            var constraintService = this.Unity.Resolve<ConstraintService>();
            var constraintSetValues = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(constraintDetailsVal);
            constraintSetValues.ForEach(f =>
            {
                if (types != null)
                {
                    // With a type list the table comes from the entry's field; otherwise every
                    // entry gets the fixed tableName.
                    f.tableValueSC = CommonMethod.GetDBTableName(f.filedValue, types);
                }
                else
                {
                    f.tableValueSC = tableName;
                }
            });
            var constraintResults = constraintService.GeneratedConstraintDetail(constraintId, constraintSetValues);
            var constraint = constraintService.GeneratedConstraint(constraintId);
            constraintService.Create(constraint);
            constraintService.CreateDetails(constraintResults);
        }
        #endregion
    }
}
