/*
 * Splits an existing wave into several smaller waves, using the small-wave template that the
 * current wave template points to. Process reads the wave's shipping orders, sorts them by the
 * small template's rotation rules, and asks the template service to group them. It checks the
 * grouping before anything is changed. Only then does it unlink the orders from the wave, delete
 * the wave's details, close it, and create one new wave per group tagged with the original wave
 * id. If no small template is configured, Process returns without doing anything.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor
{
    public class WaveSplitBySmallTemplateProcessor: WaveFlowAbstratorProcessor
    {
        private CrudRepositoryBase repo;
        private wave_template smallWaveTemplate;

        public WaveSplitBySmallTemplateProcessor(IWmsWorkContext unity) : base(unity) 
        {
            this.repo = this.unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Loads the small template on first use and caches it in the field, so every later step
        /// reads the same record. It yields null when the current template has no small-template id
        /// or the lookup finds nothing. A null result is not cached, so the lookup runs again on
        /// each access.
        /// </summary>
        private wave_template SmallWaveTemplate 
        {
            get
            {
                if (this.smallWaveTemplate == null)
                {
                    var smallWaveTemplateId = this.waveTemplateData.GetWaveTemplate().SMALL_WAVE_TEMPLATE_ID;
                    if (!string.IsNullOrEmpty(smallWaveTemplateId))
                    {
                        this.smallWaveTemplate = this.repo.Get<wave_template>(x => x.WAVE_TEMPLATE_ID == smallWaveTemplateId);
                    }
                }
                return this.smallWaveTemplate;
            }
        }

        private wave Wave => this.relatedData.GetOrder();
        public List<string> NewWaveIds { get; private set; }

        protected override void Process()
        {
            if (this.SmallWaveTemplate == null)
            {
                return;
            }

            var waveRenturns = this.GetWaveRenturns();
            // Splitting and its checks run before any data is modified, so an invalid split throws
            // while the wave, its details and its order links are still as they were.
            var waveGrps = this.SplitWave(waveRenturns);
            this.CancelShippingOrderIsWave(waveRenturns);
            this.DeleteOriginalWaveDetail();
            this.CloseOriginalWave();
            this.CreateWave(waveGrps);
        }

        /// <summary>
        /// 创建波次
        /// </summary>
        private void CreateWave(Dictionary<string, List<WavePreViewDTO>> waveGrps)
        {
            var waveService = this.unity.Resolve<IWaveService>();
            foreach (var grp in waveGrps)
            {
                var soIds = grp.Value.Select(n => n.SHIPPING_ORDER_ID).ToList();
                // The value is set before each Create so that every new wave records which wave it
                // came from.
                waveService.SetWaveUdfValue(new wave { ORIGINAL_WAVE_ID = this.Wave.WAVE_ID });
                waveService.Create(this.SmallWaveTemplate.WAVE_TEMPLATE_ID, soIds);
            }
            // Collects the ids of all waves whose template is the small template, read through the
            // unit of work after the creates.
            this.NewWaveIds = this.unitOfWork.GetByQuery<wave>(x => x.WAVE_TEMPLATE_ID == this.SmallWaveTemplate.WAVE_TEMPLATE_ID).Select(x => x.WAVE_ID).ToList();
        }

        /// <summary>
        /// 拆分波次
        /// </summary>
        private Dictionary<string, List<WavePreViewDTO>> SplitWave(List<WaveRenturn> waveReturns)
        {
            var waveTemplateService = this.unity.Resolve<WaveTemplateService>();
            waveTemplateService.Init(this.SmallWaveTemplate.WAVE_TEMPLATE_ID);

            var waveGrps = waveTemplateService.SplitWave(waveReturns);
            // Zero or one group means no real split took place, so it is rejected. For example,
            // five orders that all land in one group cause a throw.
            if (waveGrps.Count <= 1)
            {
                throw new BusinessException($"拆分后的波次单数是{waveGrps.Count}");
            }

            // Compares distinct order counts before and after grouping. With orders A, B and C in,
            // but only A and B in the groups, 3 differs from 2 and it throws.
            var soCount = waveReturns.GroupBy(x => x.SHIPPING_ORDER_ID).Count();
            var soCount1 = waveGrps.Values.SelectMany(x => x).GroupBy(x => x.SHIPPING_ORDER_ID).Count();
            if (soCount != soCount1)
            {
                throw new BusinessException("拆分后的订单数量和原始订单数量不一致，请检查小波次模板设置");
            }
            return waveGrps;
        }


        /// <summary>
        /// 取消出货单关联波次
        /// </summary>
        private void CancelShippingOrderIsWave(List<WaveRenturn> waveRenturns)
        {
            // Distinct because the same shipping order can appear in more than one row.
            var soIds = waveRenturns.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            this.unity.Resolve<OutboundFunction>().CancelShippingOrderIsWave(soIds, this.unity);
        }

        /// <summary>
        /// 删除原始波次的波次明细
        /// </summary>
        private void DeleteOriginalWaveDetail()
        {
            var cond = new QueryModel();
            cond.Items.Add(new ConditionItem()
            {
                Field = nameof(wave_detail.WAVE_ID),
                Value = this.Wave.WAVE_ID
            });
            // Removes every wave_detail row whose WAVE_ID equals the original wave's id.
            this.unitOfWork.BatchDelete<wave_detail>(cond);
        }

        /// <summary>
        /// 关闭原始波次
        /// </summary>
        private void CloseOriginalWave()
        {
            // The status is set on the wave object, which is then passed to
            // CommonMethod.AutoFillModelData with the work context.
            this.Wave.WAVE_STATUS_SC = CommonStatus.Closed.ToString();
            CommonMethod.AutoFillModelData(this.Wave, this.unity);
        }

        /// <summary>
        /// 获取波次返回信息
        /// </summary>
        private List<WaveRenturn> GetWaveRenturns()
        {
            var soLst = this.repo.GetByQuery<v_shipping_list>(x => x.WAVE_ID == this.Wave.WAVE_ID);
            if (soLst.Any())
            {
                // The sort rules come from GetPageInfo, which returns null when the small template
                // has no rotation rows.
                var pageInfo = CommonMethod.SplitSortField(this.GetPageInfo());
                soLst = CommonMethod.OrderByType(soLst, pageInfo);
                return soLst.Select(x => new WaveRenturn
                {
                    SHIPPING_ORDER_ID = x.SHIPPING_ORDER_ID
                }).ToList();
            }

            return new List<WaveRenturn>();
        }

        /// <summary>
        /// 获取排序规则
        /// </summary>
        private PageInfo GetPageInfo()
        {
            var rotationLst = this.repo.GetByQuery<wave_template_rotation>(x => x.WAVE_TEMPLATE_ID == this.SmallWaveTemplate.WAVE_TEMPLATE_ID);
            if (rotationLst.Any())
            {
                var sb = new StringBuilder();
                foreach (var tmp in rotationLst)
                {
                    // Each rotation row adds "field mode,". For example, rows (PRIORITY, DESC) and
                    // (CREATE_TIME, ASC) give "PRIORITY DESC,CREATE_TIME ASC," with a trailing
                    // comma.
                    sb.Append(tmp.WAVE_SORT_FIELD + " " + tmp.SORT_MODE_SC + ",");
                }
                return new PageInfo
                {
                    SortField = sb.ToString()
                };
            }

            // No rotation rules for the small template means no sort information is returned.
            return null;
        }

    }
}
