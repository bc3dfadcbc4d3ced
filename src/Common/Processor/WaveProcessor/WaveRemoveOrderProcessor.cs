/*
 * Takes orders out of a wave when its template requires whole-order allocation. The caller calls
 * Init first, can optionally set the removal list, the flags and the detail condition, and then
 * calls Exceute. Exceute stops early when the template's WHOLE_ORDER_ALLOCATE is empty or None.
 * Otherwise it finds the orders to remove and runs Remove. It then tags those orders with the Pick
 * shortage type and, for one template setting, cancels their allocation or stockup. The
 * distribution mode from the template decides both which orders count as incomplete and which
 * cancel runs.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor
{

    public partial class WaveRemoveOrderProcessor : AppServiceBase
    {
        private CrudRepositoryBase repo;

        /// <summary>
        /// 要进行操作的订单ID(包括删除/手动取消削减的订单)
        /// </summary>
        private List<string> orderIds;

        /// <summary>
        /// 波次ID
        /// </summary>
        private string waveId;

        /// <summary>
        /// 波次模板
        /// </summary>
        private wave_template template;

        /// <summary>
        /// 订单明细查询条件
        /// </summary>
        private QueryModel queryModel;

        /// <summary>
        /// 是否禁用自动处理
        /// </summary>
        private bool isDisabledAutoCommit;

        /// <summary>
        /// 删除订单成功后是否删除空波次
        /// </summary>
        private bool isRemoveIfEmptyWave;
        /// <summary>
        /// Null until first derived from the template or set by the caller; after that the cached
        /// value is returned.
        /// </summary>
        private ExcuteMode? waveDistributionMode;

        /// <summary>
        /// 移到分配失败的订单ID集合
        /// </summary>
        public List<string> RemoveOrderIds { get; private set; }

        /// <summary>
        /// 波次分配方式(预分配,急分配)
        /// </summary>
        public ExcuteMode WaveDistributionMode
        {
            get
            {
                // Derived once, from template.DISTRIBUTION_MODE, so Init must have supplied the
                // template first. Example: the text "PreAllocate" gives PreAllocate, while empty
                // or unknown text gives Stockup.
                if (!waveDistributionMode.HasValue)
                {
                    ExcuteMode mode = ExcuteMode.Stockup;
                    if (!Enum.TryParse(template.DISTRIBUTION_MODE, out mode))
                    {
                        // A failed TryParse leaves mode at the enum's default value, so it is set
                        // back to Stockup explicitly.
                        mode = ExcuteMode.Stockup;
                    }
                    waveDistributionMode = mode;
                }
                return waveDistributionMode.Value;
            }
            // A value set here replaces whatever the template's text would give.
            set
            {
                waveDistributionMode = value;
            }
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="orderIds">订单ID</param>
        /// <param name="template">波次模板</param>
        /// <param name="waveId">波次ID</param>
        public void Init(List<string> orderIds, wave_template template, string waveId = null)
        {
            // Init does not clear RemoveOrderIds or the cached distribution mode, so a reused
            // instance keeps those from an earlier run.
            this.orderIds = orderIds;
            this.template = template;
            this.waveId = waveId;
        }

        /// <summary>
        /// 设置要移出的订单ID
        /// </summary>
        /// <param name="orderIds"></param>
        public void SetRemoveOrderIds(List<string> orderIds)
        {
            // A list set here is returned as-is by GetRemoveOrderId, which then skips its own
            // query.
            RemoveOrderIds = orderIds;
        }

        /// <summary>
        /// 设置是否删除空波次
        /// </summary>
        public void SetIsRemoveIfEmptyWave(bool isRemoveIfEmptyWave)
        {
            this.isRemoveIfEmptyWave = isRemoveIfEmptyWave;
        }

        /// <summary>
        /// 设置是否禁用自动处理
        /// </summary>
        /// <param name="IsDisabledAutoCommit"></param>
        public void SetIsDisabledAutoCommit(bool IsDisabledAutoCommit)
        {
            this.isDisabledAutoCommit = IsDisabledAutoCommit;
        }

        /// <summary>
        /// 设置订单明细查询条件
        /// </summary>
        /// <param name="details"></param>
        public void SetDetailCondition(List<shipping_order_detail> details)
        {
            // Each call replaces the earlier condition.
            queryModel = new QueryModel();
            queryModel.Items = new List<ConditionItem>();
            Dictionary<string, List<decimal>> dic = details.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.Select(s => s.LINE_ID).ToList());
            string orderGroup = CommonMethod.GenerateGUID();
            foreach (KeyValuePair<string, List<decimal>> item in dic)
            {
                // Each order adds two items that share the OrGroup value "<guid>,<orderId>": order
                // ID equals the key, and ORDER_LINE_ID is in that order's line list. An empty
                // detail list leaves Items empty.
                queryModel.Items.Add(new ConditionItem() { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.Equal, Value = item.Key, OrGroup = orderGroup + "," + item.Key });
                queryModel.Items.Add(new ConditionItem() { Field = "ORDER_LINE_ID", Method = QueryMethod.In, Value = item.Value.ToArray(), OrGroup = orderGroup + "," + item.Key });
            }
        }

        #region 执行处理

        /// <summary>
        /// 执行处理
        /// </summary>
        public void Exceute()
        {
            // Whole-order allocation is off when the setting is empty or equals None's ordinal as
            // a string; nothing is changed then.
            if (string.IsNullOrEmpty(template.WHOLE_ORDER_ALLOCATE) || template.WHOLE_ORDER_ALLOCATE.IsIn(WholeOrderAllocate.None.Ordinal().ToString()))
            {
                return;
            }

            RemoveOrderIds = GetRemoveOrderId();
            // RemoveOrderIds is already assigned here even when it is empty, so callers see an
            // empty list rather than null.
            if (!RemoveOrderIds.Any())
            {
                return;
            }

            // Removal comes first, then the shortage tagging, then the cancel; the last two both
            // work on the same RemoveOrderIds.
            Remove();
            SetDiseaseType();
            Cancel();
        }

        /// <summary>
        /// 获取需要移除的订单ID
        /// </summary>
        private List<string> GetRemoveOrderId()
        {
            if (RemoveOrderIds != null) return RemoveOrderIds;
            IQueryable<shipping_order> removeIds = repo.GetQueryableByQuery<shipping_order>(x => orderIds.Contains(x.SHIPPING_ORDER_ID));
            // In PreAllocate mode an order counts as incomplete when ORDER_STATUS_SC is below
            // Allocated. In every other mode it counts as incomplete when STOCKUP_STATUS_SC is
            // below Stockup. The filters build on the query, which runs only at ToList.
            if (WaveDistributionMode == ExcuteMode.PreAllocate)
            {
                removeIds = removeIds.Where(x => x.ORDER_STATUS_SC < OrderStatus.Allocated);
            }
            else
            {
                removeIds = removeIds.Where(x => x.STOCKUP_STATUS_SC < OrderStockupStatus.Stockup);
            }
            return removeIds.Select(x => x.SHIPPING_ORDER_ID).ToList();
        }

        /// <summary>
        /// 标记缺货类型
        /// </summary>
        private void SetDiseaseType()
        {
            try
            {
                string typeCode = DiseaseType.Pick.Code();

                // DISEASE_TYPE_SC holds comma-separated codes. An empty value becomes the Pick
                // code alone. A value such as "X" becomes "X,<code>" unless its split list already
                // has the entry "Pick".
                foreach (shipping_order item in repo.GetByIDs<shipping_order>(x => x.SHIPPING_ORDER_ID, RemoveOrderIds))
                {
                    if (string.IsNullOrWhiteSpace(item.DISEASE_TYPE_SC))
                    {
                        item.DISEASE_TYPE_SC = typeCode;
                        continue;
                    }
                    string[] types = item.DISEASE_TYPE_SC.Split(",");
                    if (!types.Contains("Pick"))
                    {
                        item.DISEASE_TYPE_SC = item.DISEASE_TYPE_SC + "," + typeCode;
                    }
                }

                // When auto commit is disabled, the caller must commit these changes itself.
                if (!isDisabledAutoCommit)
                {
                    this.Commit();
                }
            }
            catch (Exception ex)
            {
                // Logs with context and rethrows with throw; so the original stack trace is kept.
                LogExExt.LogFullException("标记缺货病单失败:", ex);
                throw;
            }
        }

        /// <summary>
        /// 取消备货/分配
        /// </summary>
        private void Cancel()
        {
            // Only the RemoveNoPickCancelPick setting cancels; other active settings end after the
            // shortage tagging.
            if (template.WHOLE_ORDER_ALLOCATE != WholeOrderAllocate.RemoveNoPickCancelPick.OrdinalCode())
            {
                return;
            }

            try
            {
                if (WaveDistributionMode == ExcuteMode.PreAllocate)
                {
                    CancelAllocate();
                }
                else
                {
                    CancelStockup();
                }
            }
            catch (Exception ex)
            {
                LogExExt.LogFullException("取消分配/备货失败:", ex);
                throw;
            }
        }

        #endregion
    }
}
