/*
 * Splits one assignment group's SKU volume over candidate convergence locations. Each location is
 * capped at its MAX_SKU_VOLUME, optionally raised by the detail's over-limit percentage. Init sets
 * the detail and re-initialises dataProvide; dataProvide then supplies candidate locations and
 * each location's current assignment info. Calculator records the wave id, validates the detail,
 * and sums the group's volume from the wave's pick lines. It fills locations in the order
 * dataProvide returns them and throws when volume is left over. The pick lines are loaded on the
 * first read of TaskDetails and kept in the instance afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.LocConvergeAssign.DataProvide;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI;
using Dapper;

namespace SCM.WMS7.Service.Common.LocConvergeAssign.Strategy
{
    /// <summary>
    /// 通过集货位规则剩余限制动态的指派集货位
    /// 集合规则剩余体积/面积-订单体积/面积=剩余的体积/面积
    /// 这是目前系统暂时匹配的方式，如果后续还有其他指派根据，再考虑其他的动态匹配策略
    /// </summary>
    public partial class LocConvergeAssignByRuleLimitStrategy : ILocConvergeAssignStrategy
    {
        private CacheOwnerInfo ownerInfo;
        private CrudRepositoryBase repo;
        private IDataProvide dataProvide;
        private location_converge_rule_detail rule;
        private List<TaskDetail> taskDetails;
        private string waveId;
        /// <summary>
        /// The first read loads the pick lines for the current waveId and registers their SKUs with
        /// the owner cache. So waveId must be set before this is touched.
        /// </summary>
        public List<TaskDetail> TaskDetails
        {
            get
            {
                if (taskDetails == null)
                {
                    taskDetails = GetTaskDetails();
                    PrepareSkuData();
                }
                return taskDetails;
            }
        }
        /// <summary>
        /// The wave's pick lines, summed per order, customer and SKU.
        /// </summary>
        private List<TaskDetail> GetTaskDetails()
        {
            // Reads every pick line of the wave.
            var picks = repo.GetByQuery<shipping_pick_detail>(n => n.WAVE_ID == waveId, true, true);
            var orderIds = picks.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            var customers = repo.GetByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, true)
                .ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.CUSTOMER_ID);
            // Sums QTY per order and SKU. CUSTOMER_ID comes from the order header and is null when
            // the order row is not found.
            return picks.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.SKU_ID })
                .Select(n => new TaskDetail
                {
                    SHIPPING_ORDER_ID = n.Key.SHIPPING_ORDER_ID,
                    CUSTOMER_ID = customers.TryGetValue(n.Key.SHIPPING_ORDER_ID, out var customerId) ? customerId : null,
                    SKU_ID = n.Key.SKU_ID,
                    QTY = n.Sum(m => m.QTY)
                }).ToList();
        }

        private void PrepareSkuData()
        {
            var ownerId = ownerInfo.OwnerId;
            // Without an owner id no SKUs are added, and the later volume check then rejects every
            // SKU.
            if (string.IsNullOrEmpty(ownerId))
            {
                return;
            }
            // Registers the wave's distinct SKUs under the owner so GetSku can resolve their
            // volumes.
            ownerInfo.AddSkus(ownerId, taskDetails.Select(n => n.SKU_ID).Distinct().ToArray());
        }

        public LocConvergeAssignByRuleLimitStrategy(CacheOwnerInfo ownerInfo,
            CrudRepositoryBase repo,
            IDataProvide dataProvide,
            location_converge_rule_detail rule)
        {
            this.ownerInfo = ownerInfo;
            this.repo = repo;
            this.dataProvide = dataProvide;
            this.rule = rule;
        }
        /// <summary>
        /// Called by the factory for each detail on a shared instance, so both the detail and
        /// dataProvide's filtering switch to the new detail.
        /// </summary>
        public void Init(location_converge_rule_detail rule)
        {
            this.rule = rule;
            dataProvide.Init(rule);
        }

        public void Calculator(AssignLocConvergeResult assign)
        {
            // Set before anything reads TaskDetails, because the first read queries pick lines by
            // this id.
            waveId = assign.WaveId;//先缓存下当前的waveId
            //检查集货位限制设置是否合法
            CheckRuleLimit();
            CheckRuleLimitPercentage();
            //获取符合条件的集货位明细
            var converges = dataProvide.GetLocConverges();
            //没有集货位匹配，直接抛异常
            CheckConverges(converges);
            var assignTaskDetails = GetAssignTaskDetails(assign);
            // Rejects SKUs with missing or non-positive volume before summing. This also ensures
            // GetSku returns an entry in GetTotalVolumnes.
            CheckSkuVolumn(assignTaskDetails);
            //获取指派分组的拣货需求总数
            var totalVolumnes = GetTotalVolumnes(assignTaskDetails);
            //如果体积/面积等于0，则无需分配集货位
            if (totalVolumnes <= 0)
            {
                return;
            }
            var surplusVolumn = totalVolumnes;//剩余体积
            foreach (var converge in converges)
            {
                if (converge.MAX_SKU_VOLUME <= 0)
                {
                    continue;
                }
                //根据集货位，查询出该集货位已经指派了的联合条件的波次单/客户/订单，以及体积
                var info = dataProvide.GetAssignInfo(converge);
                //已分配完成的集货位跳过
                if (info.IsAllocationCompleted)
                {
                    continue;
                }
                //已有体积的集货位，只有同一客户按客户维度指派时才能继续使用
                if (info.Volumn > 0 && !(
                    assign.Dimension == LocConvergeAssignDimension.客户 && assign.CustomerId == info.CustomerId))
                {
                    continue;
                }
                var limitVolumn = converge.MAX_SKU_VOLUME;
                //RULE_LIMIT:%激活，期望超过集货位限制体积
                if (rule.OVER_LIMIT_PERCENTAGE > 0)
                {
                    limitVolumn = limitVolumn + (decimal)rule.OVER_LIMIT_PERCENTAGE.Value * limitVolumn / 100;
                }

                // Fills as much as fits. For example, volume 150 with an empty first location
                // capped at 120 assigns 120, leaving 30 for the next location.
                var assignVolumn = Math.Min(surplusVolumn, limitVolumn - info.Volumn);
                surplusVolumn -= assignVolumn;
                info.Volumn += assignVolumn;

                // A location counts as complete only when it is filled exactly to its cap.
                if (info.Volumn == limitVolumn)
                {
                    info.IsAllocationCompleted = true;
                }
                assign.LocConverges.Add(info);
                // Stops at the first location that absorbs the remainder; later candidates are not
                // touched.
                if (surplusVolumn == 0)
                {
                    break;
                }
            }

            //分配了集货位后，如果订单还有剩余，那么说明集货位匹配失败，需要抛错
            CheckAssignVolumn(assign, totalVolumnes, surplusVolumn);
        }

        /// <summary>
        /// An order id takes precedence over a customer id. When neither is set, the whole wave's
        /// lines form the group.
        /// </summary>
        private List<TaskDetail> GetAssignTaskDetails(AssignLocConvergeResult assign)
        {
            var query = TaskDetails.AsEnumerable();
            //根据不同的维度进行集货位匹配
            //当前如果是以订单为单位的进行指派
            if (!string.IsNullOrEmpty(assign.ShippingOrderId))
            {
                query = query.Where(n => n.SHIPPING_ORDER_ID == assign.ShippingOrderId);
            }
            //如果是客户为单位进行指派
            else if (!string.IsNullOrEmpty(assign.CustomerId))
            {
                query = query.Where(n => n.CUSTOMER_ID == assign.CustomerId);
            }
            //如果也不是，那么就是波次单
            return query.ToList();
        }
        /// <summary>
        /// 获取指派分组的拣货需求总数
        /// </summary>
        /// <param name="assignTaskDetails"></param>
        /// <returns></returns>
        private decimal GetTotalVolumnes(List<TaskDetail> assignTaskDetails)
        {
            var ownerId = ownerInfo.OwnerId;

            // Volume is QTY times SKU VOLUME, with nulls as 0. For example, 3 units at 2.5 plus 4
            // units at 1 gives 11.5.
            return assignTaskDetails.Sum(n => (n.QTY ?? 0) * (ownerInfo.GetSku(ownerId, n.SKU_ID).VOLUME ?? 0));
        }


        private void CheckConverges(IEnumerable<location_converge> converges)
        {
            if (converges.Count() == 0)
            {
                throw new BusinessException($"集货位规则[{rule.LOC_CONVERGE_RULE_ID}]行号[{rule.LINE_ID}]设置没有满足条件的集货位");
            }
        }
        /// <summary>
        /// 检查集货位规则限制的合法性
        /// </summary>
        private void CheckRuleLimit()
        {
            if (string.IsNullOrEmpty(rule.LOC_CONVERGE_LIMIT))
            {
                throw new BusinessException($"集货位规则[{rule.LOC_CONVERGE_RULE_ID}]行号[{rule.LINE_ID}]集货位限制为空");
            }
            // The only limit type accepted is "MAX_SKU_VOLUME"; any other value is refused.
            if (rule.LOC_CONVERGE_LIMIT != "MAX_SKU_VOLUME")
            {
                throw new BusinessException($"集货位规则[{rule.LOC_CONVERGE_RULE_ID}]行号[{rule.LINE_ID}]集货位限制只能支持货品体积限制");
            }
        }
        private void CheckRuleLimitPercentage()
        {
            // Values from 0 to 99 inclusive pass, and a null percentage passes too because both
            // lifted comparisons are false.
            if (rule.OVER_LIMIT_PERCENTAGE < 0 || rule.OVER_LIMIT_PERCENTAGE > 99)
            {
                throw new BusinessException(string.Format("集货位规则[{0}]行号[{1}]{2}必须在1~99内".R(), rule.LOC_CONVERGE_RULE_ID, rule.LINE_ID, "OVER_LIMIT_PERCENTAGE".R()));
            }
        }
        private void CheckSkuVolumn(List<TaskDetail> assignTaskDetails)
        {
            var ownerId = ownerInfo.OwnerId;
            var notExistSkus = assignTaskDetails.Select(n => n.SKU_ID).Distinct().Where(n => (ownerInfo.GetSku(ownerId, n)?.VOLUME ?? 0) <= 0).ToList();
            if (notExistSkus.Count > 0)
            {
                throw new BusinessException(string.Format("{0}[{1}]体积未维护".R(), "SKU_ID".R(), notExistSkus.Plain()));
            }
        }
        /// <summary>
        /// 检查订单分配的集货位的体积是否足够
        /// </summary>
        /// <param name="assign"></param>
        private void CheckAssignVolumn(AssignLocConvergeResult assign, decimal totalVolumns, decimal surplusVolumn)
        {
            // Leftover volume throws a message naming the group's key for its dimension; any other
            // dimension value returns without an error.
            if (surplusVolumn > 0)
            {
                //多个客户，同一个订单只会归属于一个客户
                switch (assign.Dimension)
                {
                    case LocConvergeAssignDimension.客户:
                        throw new BusinessException(string.Format("{0}[{1}],客戶[{2}]匹配到符合条件的集货位不足".R(), "LOC_CONVERGE_RULE_ID".R(), rule.LOC_CONVERGE_RULE_ID, assign.CustomerId));
                    case LocConvergeAssignDimension.订单:
                        throw new BusinessException(string.Format("{0}[{1}],订单[{2}]匹配到符合条件的集货位不足".R(), "LOC_CONVERGE_RULE_ID".R(), rule.LOC_CONVERGE_RULE_ID, assign.ShippingOrderId));
                    case LocConvergeAssignDimension.波次单:
                        throw new BusinessException(string.Format("{0}[{1}],波次单[{2}]匹配到符合条件的集货位不足".R(), "LOC_CONVERGE_RULE_ID".R(), rule.LOC_CONVERGE_RULE_ID, assign.WaveId));
                    default:
                        break;
                }
            }
        }

    }
    /// <summary>
    /// 需要拣货的波次任务的详情/OR波次 
    /// </summary>
    public class TaskDetail
    {
        public string SHIPPING_ORDER_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string SKU_ID { get; set; }
        /// <summary>
        /// Sum of the pick lines' QTY for one order and SKU; null counts as 0 in volume sums.
        /// </summary>
        public decimal? QTY { get; set; }
    }
}
