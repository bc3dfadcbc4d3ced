/*
 * Turns a quantity picked on a wave pick task into quantities per task detail and per shipping
 * pick detail. Init builds a query for New details at one location and SKU, optionally narrowed by
 * lot attributes and shipping orders, and registers it with the task's related data.
 * GetProcessData validates the quantity and spreads it over those details in their returned order.
 * It then groups the result by PICK_ID into TaskData and fills matching shipping pick details from
 * the order related data. Data and TaskData serve the follow-up processors and carry results only
 * after GetProcessData.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.ShippingContainer.GenerateDataProcessor
{
    /// <summary>
    /// 波次拣货任务拣货处理类
    /// </summary>
    public class WaveTaskPickGenerateDataProcess : IGenerateShippingPickDetailProcess , IWaveTaskProcessDataProvider
    {
        /// <summary>
        /// 创建时传入
        /// </summary>
        private readonly CrudRepositoryBase repo;

        /// <summary>
        /// 关联数据 , 完成数据加载后可做其他数据使用
        /// </summary>
        private readonly CacheShippingOrderRelatedData relatedData;

        /// <summary>
        /// 拣货任务关联数据
        /// </summary>
        private readonly IWaveTaskRelatedData wavePickTaskRelatedData;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="relatedData"></param>
        /// <param name="wavePickTaskRelatedData"></param>
        public WaveTaskPickGenerateDataProcess(CrudRepositoryBase repo, CacheShippingOrderRelatedData relatedData , IWaveTaskRelatedData wavePickTaskRelatedData )
        {
            this.repo = repo;
            this.relatedData = relatedData;
            this.wavePickTaskRelatedData = wavePickTaskRelatedData;
        }

        /// <summary>
        /// 任务包含出库单
        /// </summary>
        public List<string> ShippingOrderIds { get; private set; }

        /// <summary>
        /// 拣货德尔输出数据 , key 拣货明细 , value 本次拣货量
        /// </summary>
        private Dictionary<wave_pick_task_detail, decimal> processData;

        /// <summary>
        /// 任务数据
        /// </summary>
        private Dictionary<string, Dictionary<wave_pick_task_detail, decimal>> taskData;

        /// <inheritdoc />
        public Dictionary<string, Dictionary<wave_pick_task_detail, decimal>> TaskData => taskData;

        /// <inheritdoc />
        public Dictionary<wave_pick_task_detail, decimal> Data => processData ?? new Dictionary<wave_pick_task_detail, decimal>();
        

        /// <summary>
        /// 已拣商品量
        /// </summary>
        private decimal pickedQty;

        /// <summary>
        /// 是否所有数据都已拣货
        /// </summary>
        private bool isAllPicked;

        /// <inheritdoc />
        public void Init(string taskId, List<string> shippingOrderIds, string skuId , string loc ,  decimal pickedQty , QueryModel generateCondition , LotAttributeEditDTO lot, bool isAllPicked = false)
        {
            this.pickedQty = pickedQty;
            this.isAllPicked = isAllPicked;
            // A null condition becomes a new one. A caller's condition has the items below
            // appended, so it is changed in place.
            if (generateCondition== null)
            {
                generateCondition= new QueryModel();
            }
            if (lot != null)
            {
                // The lot attributes become a query on lot_attribute, and the matching LOT values
                // restrict details through an In condition.
                var condition = CommonMethod.BuildConditionItems<LotAttributeEditDTO>(lot);
                var lotPorp = repo.GetQueryableByQuery<lot_attribute>().Where(condition, "").Select(n => n.LOT).ToList();
                generateCondition.Items.Add(new ConditionItem { Field = "LOT" ,Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In , Value = lotPorp});
            }
            // When no ids are given, ShippingOrderIds stays null and GetProcessData derives it
            // from the allocated details.
            if (!shippingOrderIds.IsEmpty())
            {
                generateCondition.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID" ,Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In , Value = shippingOrderIds});
                ShippingOrderIds = shippingOrderIds;
            }
            generateCondition.Items.Add(new ConditionItem { Field = "PICK_LOC"  , Value = loc }); 
            generateCondition.Items.Add(new ConditionItem { Field = "SKU_ID" ,  Value = skuId });
            // Only details still in New pick status are candidates.
            generateCondition.Items.Add(new ConditionItem { Field = "PICK_STATUS", Value = OrderStatus.New });
            wavePickTaskRelatedData.Register(taskId , generateCondition );
        }


        /// <inheritdoc />
        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            // SetPickedQty must run before the checks, because with isAllPicked it replaces the
            // quantity they test.
            SetPickedQty();

            CheckHasTaskDetails();

            CheckPickedQtyValid();

            CheckPickedQtyEnough();

            var details = wavePickTaskRelatedData.GetDetails();

            var calcPickData = CalcPickQty(details);

            processData = calcPickData;

            // An empty allocation gives an empty TaskData and an empty return.
            if (calcPickData.Count == 0)
            {
                taskData = new Dictionary<string, Dictionary<wave_pick_task_detail, decimal>>();
                return new Dictionary<shipping_pick_detail, decimal>();
            }

            // Ids passed to Init take precedence over the ids derived here.
            SetShippingOrderIdByTaskDetails(calcPickData);

            //这里要分层处理 需要 拣货任务的关系 
            taskData = calcPickData.GroupBy(n => n.Key.PICK_ID)
                .ToDictionary(n=>n.Key , n=> n.ToDictionary(m=>m.Key , m=>m.Value));

            //分组数据转换处理
            var pickIds = taskData.Keys.ToList();
            var outputShippingPickDetails = new List<shipping_pick_detail>();
            // The filter keeps only shipping pick details whose PICK_ID received task quantities.
            relatedData.Fill(
                ids: ShippingOrderIds,
                picks: outputShippingPickDetails,
                pickFilter: n => pickIds.Contains(n.PICK_ID));

            // Each shipping pick detail gets the total taken from task details under its PICK_ID.
            // For example, 4 and 2 under pick P1 give 6.
            return outputShippingPickDetails.ToDictionary(n => n , n=> taskData[n.PICK_ID].Values.Sum());
        }


        /// <summary>
        /// 完成检查和属性设置
        /// </summary>
        private void SetPickedQty()
        {
            if (!isAllPicked)
            {
                return;
            }
            // A null PICKED_QTY counts as 0.
            pickedQty = wavePickTaskRelatedData.GetDetails().Sum(n => n.PICKED_QTY.GetValueOrDefault());
        }

        private void SetShippingOrderIdByTaskDetails(Dictionary<wave_pick_task_detail, decimal> processData)
        {
            if (ShippingOrderIds == null)
            {
                // These are the distinct shipping orders of every allocated detail, including
                // details allocated 0.
                ShippingOrderIds = processData.Select(n => n.Key.SHIPPING_ORDER_ID).Distinct().ToList();
            }
        }

        /// <summary>
        /// 检查拣货量是否合法
        /// </summary>
        private void CheckPickedQtyValid()
        {
            // Zero or negative quantities are rejected. This covers an isAllPicked task whose
            // details carry no PICKED_QTY.
            if (pickedQty <= 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("拣货量必须大于0");
            }
        }

        /// <summary>
        /// 检查是否有数据
        /// </summary>
        private void CheckHasTaskDetails()
        {
            if (wavePickTaskRelatedData.GetDetails().Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"任务[{wavePickTaskRelatedData.TaskId}]没有满足条件的明细数据");
            }
        }

        /// <summary>
        /// 检查拣货量是否足够
        /// </summary>
        private void CheckPickedQtyEnough()
        {
            var details = wavePickTaskRelatedData.GetDetails();
            // PICKED_QTY on the task details is treated as the quantity available, and Sum skips
            // nulls. For example, details of 3 and 2 cannot serve a request of 6.
            if (details.Sum(n => n.PICKED_QTY) < pickedQty)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"任务[{wavePickTaskRelatedData.TaskId}]可拣货量[{details.Sum(n => n.PICKED_QTY)}]小于拣货量{pickedQty}");
            }
        }

        /// <summary>
        /// 计算拣货量
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        private Dictionary<wave_pick_task_detail, decimal> CalcPickQty(List<wave_pick_task_detail> details)
        {
            var result = new Dictionary<wave_pick_task_detail, decimal>();
            // Allocation is greedy in detail order, with each detail taking the smaller of the
            // remainder and its PICKED_QTY. For example, 5 over details of 3, 4 and 2 gives 3 and
            // 2, and the third detail is never reached.
            decimal pickQty = pickedQty;
            foreach (var item in details)
            {
                var calcPickQty = System.Math.Min(pickQty, item.PICKED_QTY.GetValueOrDefault());
                result.Add(item, calcPickQty);
                pickQty -= calcPickQty;
                // Stopping at zero keeps later details out of the result. A detail with no
                // quantity that is reached earlier is still added with 0.
                if (pickQty == 0)
                {
                    break;
                }
            }
            
            return result;
        }

    }
}
