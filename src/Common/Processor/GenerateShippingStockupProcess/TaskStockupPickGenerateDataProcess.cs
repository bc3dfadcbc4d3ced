/*
 * Specialises the stock-up split for the end of a pick task. Init records the task, SKU, location,
 * lot, picked quantity and LPN. The build first loads the task's still-open pick lines for that
 * SKU, optionally narrowed by location and customer, to decide which shipping orders and stock-up
 * lines take part; the base class then spreads the quantity over them. GenerateTaskProcessData
 * maps the result back onto the task lines and records which stock-up lines this pick completes,
 * readable afterwards through GetPickCompleteOrderId.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingStockupProcess
{
    /// <summary>
    /// 拣货任务结束的备货生成
    /// </summary>
    public class TaskStockupPickGenerateDataProcess : DefaultStockupPickGenerateDataProcess
    {
        /// <summary>
        ///  lpn
        /// </summary>
        private string lpnId;

        /// <summary>
        /// 任务id
        /// </summary>
        private string taskId;

        /// <summary>
        /// 客户id
        /// </summary>
        private string customerId;

        /// <summary>
        /// 任务拣货详情
        /// </summary>
        private List<wave_pick_task_detail> wavePickTaskDetails;

        /// <summary>
        /// 拣货完成的发货订单
        /// </summary>
        private List<OrderIdInfo> completeOrderIds;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="repo">仓储</param>
        public TaskStockupPickGenerateDataProcess(CrudRepositoryBase repo) : base(repo)
        {
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="taskId">任务id</param>
        /// <param name="skuId">sku</param>
        /// <param name="loc">库位</param>
        /// <param name="lot">lot</param>
        /// <param name="pickedQty">拣货数</param>
        /// <param name="lpnId">lpn </param>
        public void Init(string taskId, string skuId, string loc, LotAttributeEditDTO lot, decimal pickedQty, string lpnId)
        {
            this.taskId = taskId;
            this.lpnId = lpnId;

            // Order ids, unit of measure and UDF setting are passed as null: the order ids come
            // from the task lines during the build, SetPickUdf can supply the UDF setting, and
            // with no unit of measure GetExtraPackDetail returns null for every line.
            Init(null, skuId, lot, loc, pickedQty, null, null);
        }


        /// <summary>
        /// 客户
        /// </summary>
        /// <param name="customerId"></param>
        public void SetCustomerId(string customerId)
        {
            this.customerId = customerId;
        }

        /// <summary>
        /// 拣货udf
        /// </summary>
        /// <param name="udfSetting"></param>
        public void SetPickUdf(UDFSettingDTO udfSetting)
        {
            // Overwrites the UDF setting that GetExtraUdf hands out for every line.
            this.udfSetting = udfSetting;
        }


        /// <summary>
        /// 生成备货的方法
        /// </summary>
        public override void BuildProcessData()
        {
            // 1. 发货订单id
            SetShippingOrderIds();
            // SetShippingOrderIds must run first, because it fills the task lines that
            // SearchStockups and GenerateTaskProcessData read.
            base.BuildProcessData();
        }

        /// <summary>
        /// 查询备货
        /// </summary>
        /// <param name="lotQuery"></param>
        /// <returns></returns>
        protected override List<shipping_stockup_detail> SearchStockups(QueryModel lotQuery)
        {
            var uncompletedStockupStatus = new List<int> { OrderStockupStatus.New, OrderStockupStatus.PartStockup }; // 未处理完或者部分备货

            // Candidate stock-up lines come from the task's own pick lines through their
            // STOCKUP_LINE_ID, grouped by shipping order.
            var allOrderStockupCriteria = wavePickTaskDetails.GroupBy(n => n.SHIPPING_ORDER_ID);

            // 当前拣货订单条件
            var query = new QueryModel();

            foreach (var group in allOrderStockupCriteria)
            {
                // Task lines that carry no STOCKUP_LINE_ID are not matched to any stockup. If no
                // order has any linked line, no stockup is returned.
                var stockupLineIds = group.Where(n => n.STOCKUP_LINE_ID != null).Select(n => n.STOCKUP_LINE_ID.Value).Distinct().ToArray();

                if (stockupLineIds.Length == 0)
                {
                    continue;
                }

                // Both items of one order share the OrGroup key "Order,<order id>", pairing that
                // order id with that order's own line ids in the dynamic query.
                query.Items.Add(new ConditionItem
                {
                    Field = nameof(shipping_stockup_detail.SHIPPING_ORDER_ID),
                    Value = group.Key,
                    OrGroup = "Order," + group.Key
                });
                query.Items.Add(new ConditionItem
                {
                    Field = nameof(shipping_stockup_detail.LINE_ID),
                    Method = QueryMethod.ContainsIn,
                    Value = stockupLineIds,
                    OrGroup = "Order," + group.Key
                });
            }

            if (!query.Items.Any())
            {
                return new List<shipping_stockup_detail>();
            }

            // sku和loc
            query.Items.Add(new ConditionItem
            {
                Field = nameof(shipping_stockup_detail.SKU_ID),
                Method = QueryMethod.Equal,
                Value = skuId
            });
            // LOC is added with Equal even when loc is empty, whereas the base search drops the
            // location when it is empty.
            query.Items.Add(new ConditionItem
            {
                Field = nameof(shipping_stockup_detail.LOC),
                Method = QueryMethod.Equal,
                Value = loc
            });
            // 未备货备货完成的
            query.Items.Add(new ConditionItem
            {
                Field = nameof(shipping_stockup_detail.STOCKUP_STATUS_SC),
                Method = QueryMethod.ContainsIn,
                Value = uncompletedStockupStatus
            });


            return repo.GetQueryableByQuery<shipping_stockup_detail>().Where(query).ToList();
        }


        /// <summary>
        /// 设置发货订单
        /// </summary>
        private void SetShippingOrderIds()
        {
            // Task lines already Picked or Cancelled are excluded, so only lines still open are
            // considered.
            decimal?[] completedStatus = new decimal?[]
            {
                OrderStatus.Picked, CommonStatus.Cancelled
            }; // 拣货完或取消

            var queryable = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && !completedStatus.Contains(n.PICK_STATUS) && n.SKU_ID == skuId);
            if (!string.IsNullOrEmpty(loc))
            {
                // Location and customer narrow the task lines only when they are given.
                queryable = queryable.Where(n => n.PICK_LOC == loc);
            }

            if (!string.IsNullOrEmpty(customerId))
            {
                queryable = queryable.Where(n => n.CUSTOMER_ID == customerId);
            }

            wavePickTaskDetails = queryable.ToList(); // 任务内的订单详情
            shippingOrderIds = wavePickTaskDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList(); // 本次拣货涉及到的发货订单
        }


        /// <summary>
        /// 拣货完成的发货订单id
        /// </summary>
        /// <returns></returns>
        public List<OrderIdInfo> GetPickCompleteOrderId()
        {
            // Null until GenerateTaskProcessData has run; each run replaces it.
            return completeOrderIds;
        }

        /// <summary>
        /// 生成本次任务的DATA
        /// </summary>
        public Dictionary<wave_pick_task_detail, decimal> GenerateTaskProcessData()
        {
            // Iterates wavePickTaskDetails, which is filled during the build, so Data or
            // BuildProcessData must have been used before this call; the completed-order list is
            // rebuilt on every call.
            completeOrderIds = new List<OrderIdInfo>();
            var lines = new Dictionary<wave_pick_task_detail, decimal>();
            foreach (var ordersDetails in wavePickTaskDetails.GroupBy(g => g.SHIPPING_ORDER_ID))
            {
                // 发货订单下所有的备货信息
                var orderStockups = GetProcessData(ordersDetails.Key); // 备货数据
                if (orderStockups.IsEmpty())
                {
                    continue;
                }

                // 发货单内所有备货每一次的结果
                var allStockupResult = orderStockups.GroupBy(s => s.Key).Select(s =>
                {
                    var stockup = s.Key;
                    // Sums every entry recorded for the same stock-up line.
                    var pickedQty = s.Sum(e => e.Value); // 每次拣货的数据，求和为拣货数

                    // Nulls count as zero. Example: STOCKUP_QTY 10, PICKED_QTY 4 and 6 picked now
                    // gives 10 == 10, complete; 5 picked now leaves the line open.
                    var isComplete = stockup.STOCKUP_QTY.GetValueOrDefault() == pickedQty + stockup.PICKED_QTY.GetValueOrDefault(); // 拣货数加之前的拣货数等于备货数
                    return new fp<shipping_stockup_detail, decimal, bool>(stockup, pickedQty, isComplete);
                }).ToList();

                // 本次拣货完成的备货序列
                var completeOrderLineIds = allStockupResult.Where(w => w.IsComplete).Select(s => s.Data.LINE_ID).ToList();
                // An order is listed only if this pick completes at least one of its lines, and
                // then only with those line ids.
                if (!completeOrderLineIds.IsEmpty())
                {
                    completeOrderIds.Add(new OrderIdInfo
                    {
                        OrderId = ordersDetails.Key,
                        LineIds = completeOrderLineIds
                    });
                }

                foreach (var orderDeail in ordersDetails)
                {
                    // 当前拣货详情对应的备货处理成功的数据
                    var orderStockup = allStockupResult.FirstOrDefault(f => f.Data.LINE_ID == orderDeail.STOCKUP_LINE_ID);
                    if (orderStockup == null)
                    {
                        continue;
                    }

                    // Each matched task line receives the full summed quantity of its stock-up
                    // line.
                    lines.Add(orderDeail, orderStockup.Qty);
                }
            }

            return lines;
        }

        /// <summary>
        /// 额外的备货条件
        /// </summary>
        /// <param name="stockup"></param>
        /// <returns></returns>
        public override InvKeyDTO GetExtraCondition(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            // Without an LPN from Init no extra condition applies; otherwise inventory for every
            // line is limited to that LPN.
            if (string.IsNullOrEmpty(lpnId))
            {
                return null;
            }

            return new InvKeyDTO
            {
                LPN_ID = lpnId
            };
        }
    }
}
