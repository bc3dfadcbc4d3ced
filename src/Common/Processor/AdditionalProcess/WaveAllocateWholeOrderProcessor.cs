/*
 * Enforces the wave template's whole-order allocation rule once allocation results are known.
 * Exceute collects orders whose lines weren't all allocated into RemoveOrderIds, which keeps
 * growing across calls until Reset. Depending on WHOLE_ORDER_ALLOCATE, it throws, or removes the
 * collected orders from the wave through WaveRemoveOrderProcessor. When every order has been
 * removed, it also sets IsAllocatedOver. GenerateFilter turns the collected ids into an exclude
 * condition on SHIPPING_ORDER_ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.Common.Cache;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    /// <summary>
    /// 整单分配处理
    /// </summary>
    public class WaveAllocateWholeOrderProcessor : IFilter, IWaveAllocatePreProcessor
    {
        private CacheWaveTemplateData waveTemplateData;
        private WaveRemoveOrderProcessor removeOrderProcessor;
        IWaveRelatedData relatedData;


        /// <summary>
        /// 不满足整单分配条件的订单Id集合
        /// </summary>
        private List<string> removeOrderIds;

        public WaveAllocateWholeOrderProcessor(WaveRemoveOrderProcessor removeOrderProcessor
            , CacheWaveTemplateData waveTemplateData
            , IWaveRelatedData relatedData)
        {
            this.removeOrderProcessor = removeOrderProcessor;
            this.waveTemplateData = waveTemplateData;
            this.relatedData = relatedData;
        }

        /// <summary>
        /// Without a Reset, ids collected for an earlier wave stay excluded and keep counting in
        /// IsAllOrderRemoved.
        /// </summary>
        public void Reset()
        {
            this.IsAllocatedOver = false;
            this.removeOrderIds = null;
        }

        /// <summary>
        /// Set true only in allocateButRemoveOrder mode once every order of the wave is removed;
        /// GetAllocateOverReason supplies the matching message.
        /// </summary>
        public bool IsAllocatedOver { get; private set; }

        /// <summary>
        /// 当前波次被移出的单据id集合
        /// </summary>
        public List<string> RemoveOrderIds
        {
            get
            {
                // Created on first read so callers never see null; Reset sets the field back to
                // null.
                if (removeOrderIds == null)
                {
                    removeOrderIds = new List<string>();
                }
                return this.removeOrderIds;
            }
        }

        public QueryModel GenerateFilter()
        {
            // With nothing collected, null is returned instead of an empty QueryModel.
            if (RemoveOrderIds.Count > 0)
            {
                return new QueryModel()
                {
                    Items =
                {
                    new ConditionItem()
                    {
                        Field="SHIPPING_ORDER_ID"
                       ,Method = QueryMethod.Exclude
                        , Value = RemoveOrderIds.ToArray()
                    }
                }
                };
            }
            return null;
        }

        public void Exceute(List<OrderAllocateResult> allocateResults)
        {
            var template = this.waveTemplateData.GetWaveTemplate();

            if (template == null)
            {
                return;
            }

            // An empty setting or the plain allocate mode accepts partial orders, so nothing is
            // checked or removed.
            if (string.IsNullOrEmpty(template.WHOLE_ORDER_ALLOCATE) || template.WHOLE_ORDER_ALLOCATE == SCM.WMS7.DTO.Enum.WholeOrderAllocate.allocate.OrdinalCode())
            {
                return;
            }

            // Results for A (all lines allocated) and B (not all) give [B].
            var unwholeOrderIds = this.GetUnwholeOrderAllocateIds(allocateResults);

            this.MergeUnwholeOrderIds(unwholeOrderIds);

            // The checks below use only this call's ids, while removal works on everything
            // collected so far.
            if (RemoveOrderIds.Count == 0)
            {
                return;
            }

            // The onlyAllocate check throws before anything is removed from the wave.
            CheckAllocateWholeOrder(template, unwholeOrderIds);

            // onlyRemoveOrder combined with a REPLENISHMENT_ALLOCATE_MODE also throws before any
            // removal.
            this.CheckWholeOrderAllocateSetting(template);

            this.RemoveOrderFromWave(template);

            this.SetIsAllocatedOver(template);
        }

        public string GetAllocateOverReason()
        {
            return "不满足整单分配";
        }


        private void SetIsAllocatedOver(wave_template template)
        {
            if (template.WHOLE_ORDER_ALLOCATE == SCM.WMS7.DTO.Enum.WholeOrderAllocate.allocateButRemoveOrder.OrdinalCode())
            {
                if (IsAllOrderRemoved())
                {
                    this.IsAllocatedOver = true;
                }
            }
        }

        /// <summary>
        /// 从波次中移出订单
        /// </summary>
        private void RemoveOrderFromWave(wave_template template)
        {
            // Returns when there is nothing to remove, so the template is never switched for an
            // empty list.
            if (RemoveOrderIds.Count == 0)
            {
                return;
            }
            bool isChange = false;

            //临时改变整单分配配置，这边移单后还需要继续分配之前的行
            if (template.WHOLE_ORDER_ALLOCATE == SCM.WMS7.DTO.Enum.WholeOrderAllocate.allocateButRemoveOrder.OrdinalCode())
            {
                isChange = true;
                // The same template object goes into removeOrderProcessor.Init below, so the
                // switched value is what the remover sees during Exceute.
                template.WHOLE_ORDER_ALLOCATE = SCM.WMS7.DTO.Enum.WholeOrderAllocate.onlyRemoveOrder.OrdinalCode();
            }

            // The wave id comes from the order currently held by relatedData, and is null if there
            // is none.
            this.removeOrderProcessor.Init(null, template, relatedData.GetOrder()?.WAVE_ID);
            this.removeOrderProcessor.SetIsRemoveIfEmptyWave(true);
            this.removeOrderProcessor.SetIsDisabledAutoCommit(true);
            // All collected ids, not only this call's, are handed over; the setters are called
            // after Init and before Exceute.
            this.removeOrderProcessor.SetRemoveOrderIds(RemoveOrderIds);

            this.removeOrderProcessor.Exceute();

            //还原设置
            if (isChange)
            {
                template.WHOLE_ORDER_ALLOCATE = SCM.WMS7.DTO.Enum.WholeOrderAllocate.allocateButRemoveOrder.OrdinalCode();
            }
        }

        private void CheckAllocateWholeOrder(wave_template template, List<string> orderIds)
        {
            //只能整单分配
            if (orderIds.Count > 0 && template.WHOLE_ORDER_ALLOCATE == SCM.WMS7.DTO.Enum.WholeOrderAllocate.onlyAllocate.OrdinalCode())
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("订单[{0}]不能整单分配"), orderIds.Plain()));
            }

            //允许部分分配,但要求将不满足整单的订单从当前波次上移除,造成波次下无数据了
            if (orderIds.Count > 0 && !this.IsAllOrderRemoved() && template.WHOLE_ORDER_ALLOCATE == SCM.WMS7.DTO.Enum.WholeOrderAllocate.allocateButRemoveOrder.OrdinalCode())
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("订单[{0}]不能整单分配"), orderIds.Plain()), "WAVE000001");
            }
        }

        private bool IsAllOrderRemoved()
        {
            // Only the counts are compared, so ids left over from earlier calls also count toward
            // "all removed".
            return RemoveOrderIds.Count == relatedData.GetOrderIds().Count;
        }


        /// <summary>
        /// 检查波次整单配置
        /// </summary>
        /// <param name="template"></param>
        private void CheckWholeOrderAllocateSetting(wave_template template)
        {
            if (!string.IsNullOrEmpty(template.REPLENISHMENT_ALLOCATE_MODE) && template.WHOLE_ORDER_ALLOCATE == SCM.WMS7.DTO.Enum.WholeOrderAllocate.onlyRemoveOrder.OrdinalCode())
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("波次模板[{0}]超量分配/备货时,不支持只移出波次单"), template.WAVE_TEMPLATE_ID));
            }
        }

        private List<string> GetUnwholeOrderAllocateIds(List<OrderAllocateResult> allocateResults)
        {
            // Duplicate ids in the results pass straight through.
            return allocateResults.Where(n => !n.IsDetailAllAllocated).Select(n => n.ShippingOrderId).ToList();
        }

        private void MergeUnwholeOrderIds(List<string> orderIds)
        {
            if (this.RemoveOrderIds.Count == 0)
            {
                // On the first merge the list is copied as is, duplicates included.
                this.RemoveOrderIds.AddRange(orderIds);
            }
            else
            {
                // Later merges add only new ids: [B] merged with [B, C] gives [B, C].
                foreach (var orderId in orderIds)
                {
                    //添加非重合项
                    if (!this.RemoveOrderIds.Contains(orderId))
                    {
                        this.RemoveOrderIds.Add(orderId);
                    }
                }
            }
        }

    }
}
