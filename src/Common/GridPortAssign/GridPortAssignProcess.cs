/*
 * Assigns grid ports to shipping orders under one grid-port rule and records each assignment.
 * After Init registers the rule, Assign validates it, loads the orders and, for each rule line,
 * groups the orders by that line's dimension, drops groups already assigned and lets the line's
 * strategy pick ports. Placed groups update their ports' status and are saved as new split rows.
 * Groups left without a port are kept in UnAssingeds and logged. Assign(waveId) takes the wave's
 * orders and marks the run as a wave assignment, and SetAdditionConditions must come before Assign
 * to reach the strategies.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.GridPortAssign.Dimension;
using SCM.WMS7.Service.Common.GridPortAssign.Strategy;
using SCM.WMS7.Service.Common.GridPortOrder.Dimension;
using SCM.WMS7.Service.Outbound.Wave;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.GridPortAssign
{
    public class GridPortAssignProcess : IGridPortAssignProcess
    {
        IGridPortRuleData ruleData;
        /// <summary>
        /// Extra conditions from SetAdditionConditions; stays null unless set, and is handed to
        /// every rule line's strategy.
        /// </summary>
        QueryModel queryModel;
        IWaveRelatedData waveRelatedData;
        IGridPortAssignDimensionFactory assignDimensionFactory;
        IGridPortAssignStrategyFactory assignStrategyFactory;
        CacheShippingOrderRelatedData relatedData;
        UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork;
        /// <summary>
        /// Groups the strategies left without a port, rebuilt by each Assign that has orders; null
        /// before the first such call.
        /// </summary>
        List<AssignGridPortResult> unAssingeds;
        /// <summary>
        /// Placed results of the last Assign that had orders; null before the first such call.
        /// </summary>
        List<AssignGridPortResult> assingedResult;

        public GridPortAssignProcess(IGridPortRuleData ruleData,
            IWaveRelatedData waveRelatedData,
            IGridPortAssignDimensionFactory assignDimensionFactory,
            IGridPortAssignStrategyFactory assignStrategyFactory,
            CacheShippingOrderRelatedData relatedData,
            UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork
          )
        {
            this.ruleData = ruleData;
            this.relatedData = relatedData;
            this.waveRelatedData = waveRelatedData;
            this.assignDimensionFactory = assignDimensionFactory;
            this.assignStrategyFactory = assignStrategyFactory;
            this.unitOfWork = unitOfWork;
        }


        public List<AssignGridPortResult> AssingedResult {
            get {
                return assingedResult;
            }
        }
        /// <summary>
        /// Must run before Assign, since CheckRequired throws while the registered rule id is
        /// empty.
        /// </summary>
        public void Init(string gridPortRuleId)
        {
            ruleData.Register(gridPortRuleId);
        }

        /// <summary>
        /// Null unless Assign(waveId) ran. The strategies and RemoveAssinged then get UnWave, but
        /// the dimension gets the null as it is. Once set, it stays Wave for later calls on this
        /// instance.
        /// </summary>
        AssignGridPortType? AssignType { get; set; }

        public List<AssignGridPortResult> UnAssingeds
        {
            get
            {
                return unAssingeds;
            }
        }

        public void Assign(string waveId)
        {
            waveRelatedData.Register(waveId);
            AssignType = AssignGridPortType.Wave;
            Assign(waveRelatedData.GetOrderIds());
        }
        public void Assign(List<string> shippingOrdeIds)
        {
            // An empty order list returns before any check, which leaves the results of an earlier
            // run, or null, in place.
            if (shippingOrdeIds.Count == 0)
            {
                return;
            }
            // The checks run in this order because each relies on the one before; for example,
            // CheckIsActive dereferences the rule that CheckExist found.
            CheckRequired();
            CheckExist();
            CheckIsActive();
            CheckHasDetails();
            var orders = new List<SCM.WMS7.Model.Models.v_shipping_list>();

            // orders is handed to Fill and then grouped by every rule line, so all lines work from
            // the same order data.
            relatedData.Fill(shippingOrdeIds, orders: orders);
            
            var ruleDetails = ruleData.GetDetails();
            var result = new List<AssignGridPortResult>();
            unAssingeds = new List<AssignGridPortResult>();
            bool hasAssigned = false;
            foreach (var item in ruleDetails)
            {
                var dimensionInstance = assignDimensionFactory.Create(item);
                // Each rule line gets its own strategy and dimension, and a run with no wave
                // counts as UnWave.
                var instance = assignStrategyFactory.Create(item, AssignType ?? AssignGridPortType.UnWave);
                instance.SetAdditionConditions(queryModel);
                dimensionInstance.SetAssingType(AssignType);
                var groupData = dimensionInstance.Group(orders);
                if (groupData.Count == 0) {
                    continue;
                }
                var count = groupData.Count;
                groupData = dimensionInstance.RemoveAssinged(groupData, AssignType ?? AssignGridPortType.UnWave);
                // True when RemoveAssinged dropped any group of this line, for example 4 groups
                // down to 1. Each line that gets this far overwrites it, and the value feeds
                // CheckRuleAssigned.
                hasAssigned = count > groupData.Count;
                if (groupData.Count == 0)
                {
                    continue;
                }

                // Calculator fills GridPortId on the groups it places, and an empty id marks a
                // group it could not place. For example, 5 groups with 3 placed give 3 assigneds
                // and 2 added to unAssingeds.
                instance.Calculator(groupData);
                var assigneds = groupData.Where(n => !string.IsNullOrEmpty(n.GridPortId)).ToList();

                if (groupData.Count > assigneds.Count)
                {
                    unAssingeds.AddRange(groupData.Where(n => string.IsNullOrEmpty(n.GridPortId)).ToList());
                }
                if (assigneds.Count > 0)
                {
                    // Port status is written once per rule line, for that line's placed groups,
                    // before any result is saved.
                    UpdateGridPortStatus(item, assigneds);
                    result.AddRange(assigneds);
                }
            }
            // Throws only when no line placed, missed or dropped anything. A run where every group
            // stayed unassigned passes and goes on with an empty result.
            CheckRuleAssigned(result, hasAssigned);
            SaveAssignResult(result);
            BuildResult(result);
            // Unplaced groups do not fail the run; they are only logged.
            LogResult();
        }

        void BuildResult(List<AssignGridPortResult> data) {
            assingedResult = data;
        }
        void CheckRequired()
        {
            if (string.IsNullOrEmpty(ruleData.RuleId))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}不能为空"), Quantum.FrameWorkCore.WebUI.C.R("GRID_PORT_RULE_ID"))
                );
            }
        }

        void LogResult() {

            foreach (var unassinged in unAssingeds)
            {
                Quantum.FrameWorkCore.Log.LogEx.LogInfo("波次[" + unassinged.WaveId + "]/客户[" + unassinged.CustomerId + "]/订单[" + unassinged.ShippingOrderId + "]/区域[" + unassinged.AreaId + "]未匹配到符合条件的格口");
            }
        }

        void UpdateGridPortStatus(SCM.WMS7.Model.Models.grid_port_rule_detail ruleDetail, List<AssignGridPortResult> data)
        {
            // Writes only when the line sets a different status after assignment; equal values
            // skip the update.
            if (ruleDetail.GRID_PORT_STATUS != ruleDetail.ASSIGN_AFTER_STATUS) {
                var condition = new QueryModel();
                // One batch update covers all ports placed by this line, matched by GRID_PORT_ID.
                condition.Items.Add(new ConditionItem { Field = "GRID_PORT_ID", Method = QueryMethod.In, Value = data.Select(n => n.GridPortId).ToArray() });
                unitOfWork.BatchUpdate<SCM.WMS7.Model.Models.grid_port>(condition, n => new SCM.WMS7.Model.Models.grid_port { STATUS = ruleDetail.ASSIGN_AFTER_STATUS });
            }
        }

        void SaveAssignResult(List<AssignGridPortResult> data) {

            var orderGridPortData = data.Select(n =>
            {
                // Each result becomes a new split row with status New, tagged with the rule id and
                // the line that placed it. The order-data dimensions later read that line's
                // ASSIGN_DIMENSION through these two values.
                var orderGridPort = new SCM.WMS7.Model.Models.wave_pick_task_customer_split { WAVE_ID = n.WaveId, CUSTOMER_ID = n.CustomerId, SHIPPING_ORDER_ID = n.ShippingOrderId, GRID_PORT_ID = n.GridPortId, GRID_PORT_TYPE = n.GridPortType ,
                GRID_PORT_RULE_ID = ruleData.GetRule().GRID_PORT_RULE_ID,
                GRID_PORT_LINE_ID =n.GridRuleLineId,AREA_ID = n.AreaId, STATUS = GridPortOrderDataStatus.New };
                if (n.UDF != null)
                {
                    // UDF values are copied onto the row only when present, passing the prefix
                    // "WPTCS_".
                    SCM.WMS7.DTO.AutoMapper.Extend(orderGridPort, n.UDF, "WPTCS_", false, null);
                }
                return orderGridPort;
            }).ToList();
            foreach (var item in orderGridPortData)
            {
                item.GUID = CommonMethod.GenerateGUID();
            }
            var baseService = new Quantum.FrameWorkCore.BaseClass.Service.BaseService();
            foreach (var item in orderGridPortData)
            {
                // A null wave or customer id is stored as an empty string.
                if (item.WAVE_ID == null)
                {
                    item.WAVE_ID = string.Empty;
                }
                if (item.CUSTOMER_ID == null)
                {
                    item.CUSTOMER_ID = string.Empty;
                }
                baseService.AutoFillModelData(item);
            }
            // All rows are inserted in one call through the same unit of work as the port status
            // update.
            unitOfWork.Insert(orderGridPortData);
        }

        void CheckExist()
        {
            if (ruleData.GetRule() == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]不存在或已删除"),
                    Quantum.FrameWorkCore.WebUI.C.R("GRID_PORT_RULE_ID"), ruleData.RuleId)
                );
            }
        }

        void CheckIsActive()
        {
            // Only IS_ACTIVE "Y" passes; any other value, null included, throws.
            if (ruleData.GetRule().IS_ACTIVE != "Y")
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]未启用"),
                    Quantum.FrameWorkCore.WebUI.C.R("GRID_PORT_RULE_ID"), ruleData.RuleId)
                );
            }
        }

        void CheckHasDetails()
        {
            // A rule with no lines throws before any order data is loaded.
            if (ruleData.GetDetails().Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]没有满足条件的规则明细"),
                    Quantum.FrameWorkCore.WebUI.C.R("GRID_PORT_RULE_ID"), ruleData.RuleId)
                );
            }
        }

        void CheckRuleAssigned(List<AssignGridPortResult> results,bool hasAssigned)
        {
            if (!hasAssigned && results.Count == 0 && UnAssingeds.Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]没有需要指派格口的数据"),
                    Quantum.FrameWorkCore.WebUI.C.R("GRID_PORT_RULE_ID"), ruleData.RuleId)
                );
            }
        }

        /// <summary>
        /// The conditions are only stored here and reach the strategies on the next Assign, so this
        /// call must come first.
        /// </summary>
        public void SetAdditionConditions(QueryModel queryModel)
        {
            this.queryModel = queryModel;
        }
    }

}
