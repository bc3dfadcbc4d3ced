/*
 * Assigns convergence locations to the shipping orders of a wave, or of a given order list, under
 * one convergence rule. Init registers the rule, and Assign must come after it because every check
 * reads the rule cache. Assign validates the rule and the first order's wave, then walks the rule
 * details in order. For each detail it groups the still-unassigned orders by that detail's
 * dimension and lets the strategy fill each group's locations. It then updates location status and
 * drops the assigned orders from the caller's list, so later details only see what is left.
 * Leftover orders raise a BusinessException; otherwise one row per group and location is inserted
 * and passed to the data-collect function.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.LocConvergeAssign.DataProvide;
using SCM.WMS7.Service.Common.LocConvergeAssign.Dimension;
using SCM.WMS7.Service.Common.LocConvergeAssign.Strategy;
using SCM.WMS7.Service.Outbound.Wave;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.LocConvergeAssign
{
    /// <summary>
    /// 集货位指派进程[集货位规则中的查询条件/剔除条件/指派后状态/集货位限制]
    /// </summary>
    public partial class LocConvergeAssignProcess : ILocConvergeAssignProcess, IHasDataCollect
    {
        private readonly IWmsWorkContext unity;

        /// <summary>
        /// 集货位规则缓存
        /// </summary>
        ILocConvergeRuleData ruleData;

        /// <summary>
        /// 集货位处理
        /// </summary>
        IDataProvide dataProvide;

        /// <summary>
        /// 波次单相关数据
        /// </summary>
        IWaveRelatedData waveRelatedData;

        /// <summary>
        /// 商品相关数据
        /// </summary>
        CacheOwnerInfo ownerInfo;

        /// <summary>
        /// 集货位指派维度工厂
        /// </summary>
        ILocConvergeAssignDimensionFactory assignDimensionFactory;
        /// <summary>
        /// 集货位指派策略工厂
        /// </summary>
        ILocConvergeAssignStrategyFactory assignStrategyFactory;

        /// <summary>
        /// 订单的相关数据
        /// </summary>
        CacheShippingOrderRelatedData relatedData;
        /// <summary>
        /// 数据操作
        /// </summary>
        UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWork;

        IBusinessFunctionDataCollectFactory dataCollectFactory;

        IBusinessFunctionDataCollectFactory DataCollectFactory => dataCollectFactory;
        /// <summary>
        /// Must be called before Assign, which reads the factory through DataCollectFactory at its
        /// first step.
        /// </summary>
        public void SetDataCollectFactory(IBusinessFunctionDataCollectFactory dataCollectFactory) => this.dataCollectFactory = dataCollectFactory;

        public LocConvergeAssignProcess(IDataProvide dataProvide,
            ILocConvergeRuleData ruleData,
            IWaveRelatedData waveRelatedData,
            CacheOwnerInfo ownerInfo,
            ILocConvergeAssignDimensionFactory assignDimensionFactory,
            ILocConvergeAssignStrategyFactory assignStrategyFactory,
            CacheShippingOrderRelatedData relatedData,
            UnitOfWorkWrap<scmwmsContext> unitOfWork,
            IWmsWorkContext unity)
        {
            this.dataProvide = dataProvide;
            this.ownerInfo = ownerInfo;
            this.ruleData = ruleData;
            this.relatedData = relatedData;
            this.waveRelatedData = waveRelatedData;
            this.assignDimensionFactory = assignDimensionFactory;
            this.assignStrategyFactory = assignStrategyFactory;
            this.unitOfWork = unitOfWork;
            this.unity = unity;
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="locConvergeRuleId">集货位匹配规则</param>
        public void Init(string locConvergeRuleId)
        {
            // Registers the rule id with a filter on IS_ACTIVE == "Y"; Assign's checks later read
            // the rule header and its details from this cache.
            ruleData.Register(locConvergeRuleId, n => n.IS_ACTIVE == "Y");
        }

        public void Assign(string waveId)
        {
            // Loads the wave's related data so GetOrderIds can return the wave's orders for the
            // list overload.
            waveRelatedData.Register(waveId);//根据当前波次单，获取关联对象
            //指派
            Assign(waveRelatedData.GetOrderIds());
        }

        public void Assign(List<string> shippingOrdeIds)
        {
            // The collect function is created first so that an empty order list still records an
            // empty result.
            var func = DataCollectFactory.Create(FunctionName.指派波次集货位规则, AssignWaveLocConvergeStep.波次单指派集货位.Code());

            // With no orders, nothing is validated and nothing is written: an empty list is
            // collected and the method returns.
            if (shippingOrdeIds.Count == 0)
            {
                func.Collect(default, new List<wave_pick_task_customer_loc_cg>());
                return;
            }

            //检查是否能进行集货位匹配
            CheckExist();
            // CheckExist runs first because this check and the ones after it dereference the rule
            // header without a null test.
            CheckIsActive();
            CheckHasDetails();
            CheckDetailDimensionUnique();
            // Only the first order's wave is looked up, so the list is taken to belong to a single
            // wave.
            CheckWaveAlreadyAssigned(shippingOrdeIds);

            //预准备数据
            PrepareData(shippingOrdeIds);

            var details = ruleData.GetDetails();

            //localcovert assign result
            List<AssignLocConvergeResult> results = new List<AssignLocConvergeResult>();
            //遍历明细，按照明细指派波次单
            foreach (var detail in details)
            {
                // Groups the orders by the detail's assign dimension; each group carries its wave,
                // customer or order key and its ShippingOrderIds.
                var datas = assignDimensionFactory.Create(detail)
                    .Group(shippingOrdeIds);

                //1、如果没有匹配到联合指派条件的，继续向下执行匹配
                if (datas.Count == 0)
                {
                    // Orders no group matched stay in the list and are offered to the next detail.
                    continue;
                }
                //2、有匹配到联合指派条件的，根据不同的指派策略去动态指派
                ILocConvergeAssignStrategy strategy = assignStrategyFactory.Create(detail);
                foreach (var item in datas)
                {
                    // Calculator appends locations to item.LocConverges, or throws when the
                    // candidate locations cannot hold the group's volume.
                    strategy.Calculator(item);
                }

                //订单的集货位为空，去除整个组，用于更新指派后的集货位状态
                datas.RemoveAll(n => n.LocConverges.Count == 0);

                // The status update is queued on the same unit of work as the inserts made later
                // in SaveAssignResult.
                UpdateLocConvergeStatus(detail, datas);

                //指派成功后，从分组里面删除
                results.AddRange(datas);

                //移除已经成功指派的组
                List<string> assignedOrderIds = datas.SelectMany(n => n.ShippingOrderIds).ToList();
                // Mutates the caller's list, which is why the final check only has to test whether
                // it is empty.
                shippingOrdeIds.RemoveAll(assignedOrderIds);
            }
            //还有订单未指派到集货位，抛异常
            CheckOrderAllAssigned(shippingOrdeIds);
            //保存结果
            var taskCustomers = SaveAssignResult(results);
            //记录
            func.Collect(default, taskCustomers);
        }

        /// <summary>
        /// Uses only the first order. Its SKU_OWNER_ID, or OWNER_ID when that is null, picks the
        /// owner whose SKUs are registered for volume lookups.
        /// </summary>
        private void PrepareData(List<string> shippingOrdeIds)
        {
            relatedData.Register(shippingOrdeIds.First());
            var order = relatedData.GetOrder();
            if (order != null)
            {
                ownerInfo.RegisterSku(order.SKU_OWNER_ID ?? order.OWNER_ID);
            }
        }

        /// <summary>
        /// Runs only when the detail sets a post-assignment status that differs from the status it
        /// selects locations by. It then rewrites every location id used by the surviving groups in
        /// one batch.
        /// </summary>
        private void UpdateLocConvergeStatus(location_converge_rule_detail ruleDetail, List<AssignLocConvergeResult> data)
        {
            //判断是否有指派后的状态【更新集货位状态】
            if (ruleDetail.ASSIGN_AFTER_STATUS != null
                && ruleDetail.LOC_CONVERGE_STATUS != ruleDetail.ASSIGN_AFTER_STATUS)
            {
                var query = new QueryModel();
                query.Items.Add(new ConditionItem
                {
                    Field = nameof(location_converge.LOC_CONVERGE),
                    Method = QueryMethod.In,
                    Value = data.SelectMany(n => n.LocConverges.Select(p => p.LocConvergeId)).ToArray()
                });
                // The nullable status is read into a local, so the update expression captures a
                // plain value.
                var status = ruleDetail.ASSIGN_AFTER_STATUS.Value;
                unitOfWork.BatchUpdate<location_converge>(query, n => new location_converge
                {
                    LOC_CONVERGE_STATUS = status
                });
            }
        }

        /// <summary>
        /// 保存波次单指派集货位结果
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private List<wave_pick_task_customer_loc_cg> SaveAssignResult(List<AssignLocConvergeResult> data)
        {
            // Flattens to one row per group and location. For example, a group of volume 15 spread
            // as 10 and 5 over two locations gives two rows with VOLUME 10 and 5.
            var taskCustomers = data.SelectMany(n => n.LocConverges
                .Select(m => new wave_pick_task_customer_loc_cg
                {
                    WAVE_ID = n.WaveId,
                    CUSTOMER_ID = n.CustomerId,
                    SHIPPING_ORDER_ID = n.ShippingOrderId,
                    STATUS = CommonStatus.New,
                    LOC_CONVERGE = m.LocConvergeId,
                    IS_ALLOCATION_COMPLETED = m.IsAllocationCompleted ? "Y" : "N",
                    VOLUME = m.Volumn
                })).ToList();

            //集货位指派是不支持自定义字段和对象的
            BaseService baseService = new BaseService();
            foreach (var item in taskCustomers)
            {
                item.GUID = CommonMethod.GenerateGUID();
                // Wave- and order-dimension groups can have no customer; the row then stores an
                // empty string instead of null.
                if (item.CUSTOMER_ID == null)
                {
                    item.CUSTOMER_ID = string.Empty;
                }
                baseService.AutoFillModelData(item);
            }
            // Inserted on the shared unit of work; the returned list is the same objects, now
            // carrying their GUIDs.
            unitOfWork.Insert<wave_pick_task_customer_loc_cg>(taskCustomers);
            return taskCustomers;
        }

        private void CheckExist()
        {
            if (ruleData.GetOrder() == null)
            {
                throw new BusinessException(string.Format("{0}[{1}]不存在或已删除".R(), "LOC_CONVERGE_RULE_ID".R(), ruleData.RuleId));
            }
        }
        private void CheckIsActive()
        {
            if (ruleData.GetOrder().IS_ACTIVE != "Y")
            {
                throw new BusinessException(string.Format("{0}[{1}]未启用".R(), "LOC_CONVERGE_RULE_ID".R(), ruleData.RuleId));
            }
        }
        private void CheckHasDetails()
        {
            //没有明细，一定是指派失败
            if (ruleData.GetDetails().Count == 0)
            {
                throw new BusinessException(string.Format("{0}[{1}]没有满足条件的规则明细".R(), "LOC_CONVERGE_RULE_ID".R(), ruleData.RuleId));
            }
        }
        private void CheckDetailDimensionUnique()
        {
            // All details must share one ASSIGN_DIMENSION. For example, one detail by customer and
            // another by order is rejected.
            if (ruleData.GetDetails().Select(n => n.ASSIGN_DIMENSION).Distinct().Count() > 1)
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}必须一致".R(), "LOC_CONVERGE_RULE_ID".R(), ruleData.RuleId, "ASSIGN_DIMENSION".R()));
            }
        }
        private void CheckWaveAlreadyAssigned(List<string> shippingOrdeIds)
        {
            //判断订单是否属于同一个波次单，如果是则需要判断波次单是否已经指派了集货位
            relatedData.Register(shippingOrdeIds.First());
            var order = relatedData.GetOrder();
            // A wave that already has assignments is refused, so a wave is not assigned twice.
            if (order != null && !string.IsNullOrEmpty(order.WAVE_ID) && dataProvide.IsWaveAssigned(order.WAVE_ID))
            {
                throw new BusinessException(string.Format("{0}[{1}]已指派集货位".R(), "WAVE_ID".R(), order.WAVE_ID));
            }
        }
        /// <summary>
        /// 检查订单是否全部匹配到集货位
        /// </summary>
        private void CheckOrderAllAssigned(List<string> orderIds)
        {
            // Any id still in the list here matched no detail; all of them are listed in the
            // message.
            if (orderIds.Count > 0)
            {
                throw new BusinessException(string.Format("{0}[{1}]规则明细未匹配到订单[{2}]".R(), "LOC_CONVERGE_RULE_ID".R(), ruleData.RuleId, orderIds.Plain()));
            }
        }
    }
}
