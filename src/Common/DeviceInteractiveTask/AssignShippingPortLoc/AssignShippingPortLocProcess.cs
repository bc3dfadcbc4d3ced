/*
 * Picks the shipping port for one device interaction task. Init stores the task and its details.
 * Execute then reads the rule id from the equipment whose code equals the task's DEVICE_TYPE,
 * registers that rule on the cached rule data and checks that the rule and its details exist. It
 * keeps the details whose order, location and SKU constraints hold for every record the task
 * touches, and takes the first of those with an OUT_LOC_TYPE. A strategy chosen from that detail's
 * OUT_LOC gives the port, which is written onto the task with the type. Any failure clears the
 * port and is logged, not rethrown.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc.Strategy;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc
{
    /// <summary>
    /// 指派出库口的过程类
    /// </summary>
    public partial class AssignShippingPortLocProcess
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public AssignShippingPortLocProcess(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.repo = repo;
            this.baseService = unity.Resolve<BaseService>();
            this.ruleData = unity.Resolve<ICacheShippingPortLocRuleData>();
        }
        private BaseService baseService;

        /// <summary>
        /// 出库口规则数据
        /// </summary>
        private ICacheShippingPortLocRuleData ruleData;
        /// <summary>
        /// 指派的出库口相关数据
        /// </summary>
        protected CacheAssignShippingPortLocData cacheData;

        /// <summary>
        /// 设备交互任务
        /// </summary>
        private device_interactive_task task;
        /// <summary>
        /// 设备交互任务明细
        /// </summary>
        private List<device_interactive_task_detail> taskDetails;

        /// <summary>
        /// 出库口规则Id
        /// </summary>
        private string ruleId;
        /// <summary>
        /// The id is looked up on first read and kept once found. While the equipment row or its
        /// EXIT_ASSIGN_RULE_ID is missing, the field stays null, so every read queries again. An
        /// empty DEVICE_TYPE gives null with no query. Init must have set task first.
        /// </summary>
        public string RuleId
        {
            get
            {
                if (ruleId == null && !string.IsNullOrEmpty(task.DEVICE_TYPE))
                {
                    var equip = repo.Get<equipment_management>(x => x.EQUIPMENT_CODE == task.DEVICE_TYPE, false);
                    ruleId = equip?.EXIT_ASSIGN_RULE_ID;
                }
                return ruleId;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(device_interactive_task task, List<device_interactive_task_detail> taskDetails)
        {
            // Must run before Execute or RuleId, which both read task. The details feed the order,
            // location and SKU constraint checks.
            this.task = task;
            this.taskDetails = taskDetails;
        }

        /// <summary>
        /// 执行指派
        /// </summary>
        public void Execute()
        {
            try
            {
                // Each check guards the step after it: Register only ever gets a non-empty id, and
                // every ruleData lookup below runs after Register.
                CheckRuleIdExist();
                //注册出库口规则
                ruleData.Register(RuleId);
                CheckRuleExist();
                CheckRuleDetailExist();

                var ruleDetail = MatchRuleDetail();
                CheckIsMatchRuleDetail(ruleDetail);

                Assign(ruleDetail);
            }
            catch (Exception ex)
            {
                // Every error ends here, including the BusinessExceptions from the checks and from
                // Assign. The port is set to an empty string rather than left with an earlier
                // value, and the exception is logged, not rethrown, so the caller sees the failure
                // only as an empty SHIPPING_PORT_LOC.
                task.SHIPPING_PORT_LOC = "";
                baseService.AutoFillModelData(task);
                LogExExt.LogFullException($"{task.DEVICE_INTERACTIVE_TASK_ID}指派出库口失败:", ex);
            }
        }

        /// <summary>
        /// 找到约束成功的规则明细
        /// </summary>
        private exit_assign_rule_detail MatchRuleDetail()
        {
            //1 筛选约束成功的规则明细;
            //2 找到第一个抽象出库类型有值的规则明细。
            var ruleDetails = FilterRuleDetailByConstraints();
            // Details are tried in the order GetDetails returns them. A detail that passes every
            // constraint but has no OUT_LOC_TYPE is passed over, and null results when none has
            // one; CheckIsMatchRuleDetail then turns that null into an error.
            if (ruleDetails.Any()) return FilterRuleDetailByOutLocType(ruleDetails);
            return null;
        }

        /// <summary>
        /// 第一个抽象出库类型有值的规则明细
        /// </summary>
        private exit_assign_rule_detail FilterRuleDetailByOutLocType(List<exit_assign_rule_detail> ruleDetails)
        {
            return ruleDetails.FirstOrDefault(n => !string.IsNullOrEmpty(n.OUT_LOC_TYPE));
        }

        /// <summary>
        /// 执行指派
        /// </summary>
        private void Assign(exit_assign_rule_detail ruleDetail)
        {
            var outLoc = GetAssignShippingPortLoc(ruleDetail);
            // Thrown when the detail has no OUT_LOC (NoneStrategy returns null) or when polling
            // finds no port; Execute catches it and clears the port.
            if (string.IsNullOrEmpty(outLoc)) throw new BusinessException("没有获取到出库口".R());
            task.SHIPPING_PORT_LOC = outLoc;
            task.SHIPPING_PORT_TYPE = ruleDetail.OUT_LOC_TYPE ?? "";
        }              

        /// <summary>
        /// The port the matched rule detail gives (OUT_LOC): the port itself when it names one,
        /// the next in turn when it lists several (polling), none when it is empty.
        /// </summary>
        private string GetAssignShippingPortLoc(exit_assign_rule_detail ruleDetail)
        {
            Strategy.StrategyBase strategy;
            // Any comma selects polling. 'P1,P2' rotates between the two ports. 'P1,' also polls,
            // but empty entries are dropped, so it always gives P1. 'P1' alone is returned as it
            // stands.
            if (string.IsNullOrEmpty(ruleDetail.OUT_LOC))
            {
                strategy = new Strategy.NoneStrategy(unity);
            }
            else if (ruleDetail.OUT_LOC.Contains(','))
            {
                strategy = new Strategy.PollingStrategy(unity);
            }
            else
            {
                strategy = new Strategy.ConstraintStrategy(unity);
            }
            // Init hands the strategy the task and the matched detail before it is asked for a
            // port.
            strategy.Init(task, ruleDetail);
            return strategy.GetShippingPortLoc();
        }

        /// <summary>
        /// 筛选约束成功的规则明细
        /// </summary>
        private List<exit_assign_rule_detail> FilterRuleDetailByConstraints()
        {
            var res = new List<exit_assign_rule_detail>();

            //获取单据
            var orderIds = taskDetails.Select(x => x.ORDER_ID).Distinct().ToList();

            //获取库位
            var locIds = taskDetails.Select(x => x.LOC).Distinct().ToList();

            //获取sku
            var skuIds = taskDetails.Select(x => x.SKU_ID).Distinct().ToList();

            var orders = repo.GetByIDs<v_shipping_list>(x => x.SHIPPING_ORDER_ID, orderIds, false);
            var locs = repo.GetByIDs<location>(x => x.LOC, locIds, false);

            var skus = repo.GetByQuery<sku>(x => skuIds.Contains(x.SKU_ID), true, true);

            // A detail is kept only when all three checks pass, and each check requires every
            // loaded record to meet its constraints. For example, with three locations loaded and
            // a location constraint that two of them meet, 2 differs from 3 and the detail is
            // rejected. Ids that load no record are not counted, and an empty list passes because
            // 0 equals 0.
            foreach (var detail in ruleData.GetDetails())
            {
                if (IsMatchOrderConstraints(detail, orders) && IsMatchLocConstraints(detail, locs) && IsMatchSkuConstraints(detail, skus))
                {
                    res.Add(detail);
                }
            }
            return res;
        }

        /// <summary>
        /// 判断明细与单据约束匹配
        /// </summary>
        private bool IsMatchOrderConstraints(exit_assign_rule_detail ruleDetail, List<v_shipping_list> orders)
        {
            var constraints = ruleData.GetOrderConstraints(ruleDetail.LINE_ID);
            // A line with no order constraints matches any set of orders.
            if (constraints.Count > 0)
            {
                var condition = constraints.ToRuleSetValue().ToSearchQuery();
                return orders.Count == orders.AsQueryable().Where(condition).Count();
            }
            return true;
        }

        /// <summary>
        /// 判断明细与库位约束匹配
        /// </summary>
        private bool IsMatchLocConstraints(exit_assign_rule_detail ruleDetail, List<location> locs)
        {
            var constraints = ruleData.GetLocConstraints(ruleDetail.LINE_ID);
            if (constraints.Count > 0)
            {
                var condition = constraints.ToRuleSetValue().ToSearchQuery();
                return locs.Count == locs.AsQueryable().Where(condition).Count();
            }
            return true;
        }

        /// <summary>
        /// 判断明细与Sku约束匹配
        /// </summary>
        private bool IsMatchSkuConstraints(exit_assign_rule_detail ruleDetail, List<sku> skus)
        {
            // Unlike the order and location checks, the SKU check is skipped outright when the
            // detail has no CONSTRAINT_ID, whatever SKU constraints its line has.
            if (string.IsNullOrEmpty(ruleDetail.CONSTRAINT_ID)) return true;
            var constraints = ruleData.GetSkuConstraints(ruleDetail.LINE_ID);
            if (constraints.Count > 0)
            {
                var condition = constraints.ToRuleSetValue().ToSearchQuery();
                return skus.Count == skus.AsQueryable().Where(condition).Count();
            }
            return true;
        }

        /// <summary>
        /// 检查出库口规则Id是否存在
        /// </summary>
        private void CheckRuleIdExist()
        {
            // Reading RuleId here triggers its lazy lookup, so the equipment query runs at this
            // point.
            if (string.IsNullOrEmpty(RuleId))
            {
                throw new BusinessException("出库口规则Id不能为空".R());
            }
        }

        /// <summary>
        /// 检查规则是否存在
        /// </summary>
        private void CheckRuleExist()
        {
            if (ruleData.GetRule() == null)
            {
                throw new BusinessException("出库口规则不存在".R());
            }
        }

        /// <summary>
        /// 检查规则明细是否存在
        /// </summary>
        private void CheckRuleDetailExist()
        {
            if (!ruleData.GetDetails().Any())
            {
                throw new BusinessException("出库口规则明细不存在".R());
            }
        }

        /// <summary>
        /// 检查是否匹配的规则明细
        /// </summary>
        private void CheckIsMatchRuleDetail(exit_assign_rule_detail ruleDetail)
        {
            if (ruleDetail == null)
            {
                throw new BusinessException("没有匹配的出库口规则明细".R());
            }
        }
    }
}
