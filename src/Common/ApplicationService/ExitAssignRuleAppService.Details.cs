/*
 * Manages the detail lines of outbound allocation rules, the constraint records each line points
 * to, and the deletion of whole rules or single lines. Create and edit both pass the incoming DTO
 * through GenerateRuleDetail. It assigns a line number to a new line, drops the constraint details
 * of the stored line and writes fresh order and location constraint sets before the rule service
 * saves the line. Every write path calls ProhibitCommit, makes its service calls, calls
 * ResetCommit and then commits once. The batch deletes handle each id in its own try block and
 * return one SyncResult per id, calling Reset on failure.
 */
using FunctionStatusProxyService;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Rule Service which is interface for controller
    /// </summary>
    public class ExitAssignRuleAppService : IAppService
    {
        /// <summary>
        /// Container that every method uses to resolve the rule and constraint services; it also
        /// supplies the warehouse id for the lock.
        /// </summary>
        private IWmsWorkContext unity;

        /// <summary>
        /// Wrapper whose ProhibitCommit, ResetCommit and Reset calls bracket each write sequence in
        /// this class.
        /// </summary>
        private UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap;
        private UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExitAssignRuleAppService" /> class.
        /// </summary>
        /// <param name="unity"><see cref="IWmsWorkContext"/>UnityContainer which contains all objects</see> </param>
        /// <param name="unitOfWork"> <see cref="UnitOfWork<TDbContext>"/> </see></param>
        public ExitAssignRuleAppService(IWmsWorkContext unity,
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork,
            UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        /// <summary>
        /// Gets unit of work.
        /// </summary>
        /// <value>
        /// The unit of work.
        /// </value>
        public UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> UnitOfWork
        {
            get { return unitOfWork; }
        }

        public UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> UnitOfWorkWrap
        {
            get { return unitOfWorkWrap; }
        }

        #region Detail 创建

        #region 出库分配规则详情创建
        /// <summary>
        /// 创建
        /// </summary>
        /// <returns></returns>
        public void CreateDetail(ExitAssignRuleDetailEditDTO ruleDetail)
        {
            // Locks on the operation name and the parent rule id, after setting the current
            // warehouse, so concurrent adds to one rule run one at a time and do not both read the
            // same maximum line id. The lock proxy is disposed when the using block ends.
            using (QuantumLockManagerProxy lockManager = QuantumLockManagerProxy.GetQuantumLockManager<ExitAssignRuleOperationDesc>("ExitAssignRuleAddDetail",
                                                                                                 ruleDetail.EXIT_ASSIGN_RULE_ID,
                                                                                                 null,
                                                                                                 QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                lockManager.Lock();

                var ruleService = this.unity.Resolve<IExitAssignRuleService>();
                // Commits are held back while the line and its constraints are written;
                // ResetCommit and then Commit save them together.
                UnitOfWorkWrap.ProhibitCommit();
                // The DTO is replaced by the returned one, which carries LINE_ID for a new line
                // and the fresh constraint ids that CreateDetail stores.
                ruleDetail = GenerateRuleDetail(ruleDetail);
                ruleService.CreateDetail(ruleDetail);
                UnitOfWorkWrap.ResetCommit();
                this.Commit();
            }
        }
        #endregion

        #region 出库分配规则详情修改
        /// <summary>
        /// 修改
        /// </summary>
        /// <returns></returns>
        public void EditDetail(ExitAssignRuleDetailEditDTO ruleDetail)
        {
            var ruleService = this.unity.Resolve<IExitAssignRuleService>();
            var constraintService = this.unity.Resolve<IConstraintService>();

            // Same sequence as CreateDetail but without the lock: an existing line keeps its
            // LINE_ID because GenerateRuleDetail assigns one only when no stored line matches the
            // GUID.
            UnitOfWorkWrap.ProhibitCommit();
            ruleDetail = GenerateRuleDetail(ruleDetail);
            ruleService.EditDetail(ruleDetail);
            UnitOfWorkWrap.ResetCommit();
            this.Commit();
        }
        #endregion

        #region 出库分配规则详情生成
        /// <summary>
        /// Rebuilds the constraint sets for one rule line and returns the same DTO with
        /// ORDER_CONSTRAINT_ID, LOC_CONSTRAINT_ID and, for new lines, LINE_ID filled in. Both
        /// constraint lists must be non-null, since their Count is read directly.
        /// </summary>
        public ExitAssignRuleDetailEditDTO GenerateRuleDetail(ExitAssignRuleDetailEditDTO ruleDetail)
        {
            var ruleService = this.unity.Resolve<IExitAssignRuleService>();
            var constraintService = this.unity.Resolve<IConstraintService>();
            string orderConstraintId = null;
            string locConstraintId = null;
            // A null result means the GUID is not stored yet, so the line is treated as new.
            var detail = ruleService.GetDetail(ruleDetail.GUID);
            if (detail == null)
            {
                ruleDetail.LINE_ID = GetMaxLineId(ruleDetail.EXIT_ASSIGN_RULE_ID);
            }

            // For an existing line, the constraint details it referenced are removed before new
            // ones are created, so an edit replaces rather than appends; for a new line detail is
            // null and both checks are skipped.
            if (!string.IsNullOrEmpty(detail?.ORDER_CONSTRAINT_ID))
            {
                constraintService.DeleteDetails(detail?.ORDER_CONSTRAINT_ID);
            }

            if (!string.IsNullOrEmpty(detail?.LOC_CONSTRAINT_ID))
            {
                constraintService.DeleteDetails(detail?.LOC_CONSTRAINT_ID);
            }

            if (ruleDetail.OrderConstraintDetails.Count > 0)
            {
                // The constraint id is built from the EXT-ORD prefix, the rule id and the line
                // number converted to int.
                orderConstraintId = constraintService.GenerateConstraintId("EXT-ORD", ruleDetail.EXIT_ASSIGN_RULE_ID, Convert.ToInt32(ruleDetail.LINE_ID));
                var orderTableFields = new[] {
                    typeof(SCM.WMS7.Model.Models.shipping_order),
                    typeof(SCM.WMS7.Model.Models.shipping_trade_partner),
                    typeof(SCM.WMS7.Model.Models.shipping_transport),
                    typeof(SCM.WMS7.Model.Models.shipping_udf),
                    };
                foreach (var detailEntry in ruleDetail.OrderConstraintDetails)
                {
                    detailEntry.CONSTRAINT_ID = orderConstraintId;
                    // Each entry's table name is resolved from its field against the four shipping
                    // model types above.
                    detailEntry.TABLE_NAME_SC = CommonMethod.GetDBTableName(detailEntry.TABLE_FIELD, orderTableFields);
                }
                constraintService.CreateDetails(ruleDetail.OrderConstraintDetails);
            }

            if (ruleDetail.LocConstraintDetails.Count > 0)
            {
                locConstraintId = constraintService.GenerateConstraintId("EXT-LOC", ruleDetail.EXIT_ASSIGN_RULE_ID, Convert.ToInt32(ruleDetail.LINE_ID));

                foreach (var locConstraintDetail in ruleDetail.LocConstraintDetails)
                {
                    locConstraintDetail.CONSTRAINT_ID = locConstraintId;
                    // Location entries without a table name default to LOCATION; a supplied one is
                    // kept.
                    locConstraintDetail.TABLE_NAME_SC = string.IsNullOrEmpty(locConstraintDetail.TABLE_NAME_SC) ? "LOCATION" : locConstraintDetail.TABLE_NAME_SC;
                }

                constraintService.CreateDetails(ruleDetail.LocConstraintDetails);
            }

            // An empty list leaves its id null, so saving a line with no order or location entries
            // clears that link.
            ruleDetail.ORDER_CONSTRAINT_ID = orderConstraintId;
            ruleDetail.LOC_CONSTRAINT_ID = locConstraintId;

            return ruleDetail;
        }
        #endregion

        #endregion

        #region 出库分配规则删除
        /// <summary>
        /// Deletes each rule with all its lines and their constraint details, one rule per try
        /// block, so one failure does not stop the rest. Returns one result per id in input order:
        /// Y on success, N with the exception message on failure.
        /// </summary>
        public List<SyncResult> DeleteAsPossible(List<string> ruleIds)
        {
            var ruleService = this.unity.Resolve<IExitAssignRuleService>();
            var constraintService = this.unity.Resolve<IConstraintService>();

            var results = new List<SyncResult>();
            foreach (var ruleId in ruleIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // Lines are read before they are deleted, because their constraint ids are
                    // needed afterwards.
                    var originalDetails = ruleService.GetDetails(ruleId);
                    ruleService.DeleteDetails(ruleId);
                    ruleService.Delete(ruleId);
                    foreach (var detail in originalDetails)
                    {
                        if (!string.IsNullOrEmpty(detail.ORDER_CONSTRAINT_ID))
                        {
                            constraintService.DeleteDetails(detail.ORDER_CONSTRAINT_ID);
                        }

                        if (!string.IsNullOrEmpty(detail.LOC_CONSTRAINT_ID))
                        {
                            constraintService.DeleteDetails(detail.LOC_CONSTRAINT_ID);
                        }
                    }
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    results.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // Reset is called on failure so the next id does not start from the held-back
                    // state left by ProhibitCommit.
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo(
                        "ExitAssignRuleAppService.DeleteAsPossible:" + JsonConvert.JsonSerializer(ex));
                }
            }
            return results;
        }
        #endregion

        #region 出库分配规则详情删除
        /// <summary>
        /// Deletes single rule lines by GUID together with their order and location constraint
        /// details, with the same per-id try, result and reset handling as DeleteAsPossible.
        /// </summary>
        public List<SyncResult> DeleteDetailsAsPossible(List<string> guidIds)
        {
            var ruleService = this.unity.Resolve<IExitAssignRuleService>();
            var constraintService = this.unity.Resolve<IConstraintService>();

            var results = new List<SyncResult>();
            foreach (var guidId in guidIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // The line is fetched first to keep its constraint ids; if none exists for the
                    // GUID, reading its fields throws and that id is reported as N.
                    var detail = ruleService.GetDetail(guidId);
                    ruleService.DeleteDetail(guidId);
                    if (!string.IsNullOrEmpty(detail.ORDER_CONSTRAINT_ID))
                    {
                        constraintService.DeleteDetails(detail.ORDER_CONSTRAINT_ID);
                    }

                    if (!string.IsNullOrEmpty(detail.LOC_CONSTRAINT_ID))
                    {
                        constraintService.DeleteDetails(detail.LOC_CONSTRAINT_ID);
                    }
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    results.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo(
                        "ExitAssignRuleAppService.DeleteDetailsAsPossible:" + JsonConvert.JsonSerializer(ex));
                }
            }
            return results;
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// 获取最大的行号
        /// </summary>
        /// <param name="ruleId">规则编号</param>
        /// <returns></returns>
        public decimal GetMaxLineId(string ruleId)
        {
            return this.unity.Resolve<IExitAssignRuleService>().GetDetails(ruleId).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault() + 1;
        }
        #endregion
    }
}
