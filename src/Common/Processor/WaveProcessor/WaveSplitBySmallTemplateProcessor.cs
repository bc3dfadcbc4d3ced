/*
 * Re-splits a wave with the small wave template named by its own template, running as the Process
 * step of the base flow. When no small template is found, nothing changes. Otherwise it loads the
 * wave's shipping orders and sorts them by the small template's rotation rules. It then splits
 * them, cancels the orders' wave link, deletes the original wave details, closes the original wave
 * and creates the new waves. Repeated reads of the small template reuse the one loaded by repo.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor
{
    public partial class WaveSplitBySmallTemplateProcessor : WaveFlowAbstratorProcessor
    {

        private CrudRepositoryBase repo;
        private wave_template smallWaveTemplate;
        /// <summary>
        /// A successful load is cached. While it is null, each read looks again: an empty
        /// SMALL_WAVE_TEMPLATE_ID skips the query, and a failed lookup repeats it.
        /// </summary>
        private wave_template SmallWaveTemplate
        {
            get
            {
                if (smallWaveTemplate == null)
                {
                    string templateId = waveTemplateData.GetWaveTemplate().SMALL_WAVE_TEMPLATE_ID;
                    if (!string.IsNullOrEmpty(templateId))
                    {
                        smallWaveTemplate = repo.Get<wave_template>(x => x.WAVE_TEMPLATE_ID == templateId);
                    }
                }
                return smallWaveTemplate;
            }
        }

        private wave Wave
        {
            get
            {
                // Reads the registered wave through relatedData on every access, so it is the same
                // wave the base flow checked.
                return relatedData.GetOrder();
            }
        }

        /// <summary>
        /// 新波次集合
        /// </summary>
        public System.Collections.Generic.List<string> NewWaveIds { get; private set; }

        protected override void Process()
        {
            if (SmallWaveTemplate == null)
            {
                return;
            }

            // The split is computed from the original wave's orders before its details are deleted
            // and the wave is closed. The new waves are created last.
            var waveRenturns = GetWaveRenturns();
            var dic = SplitWave(waveRenturns);
            CancelShippingOrderIsWave(waveRenturns);
            DeleteOriginalWaveDetail();
            CloseOriginalWave();
            CreateWave(dic);
        }

        /// <summary>
        /// 删除原波次详情
        /// </summary>
        private void DeleteOriginalWaveDetail()
        {
            QueryModel queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem() { Field = "WAVE_ID", Value = Wave.WAVE_ID });
            this.unitOfWork.BatchDelete<wave_detail>(queryModel);
        }

        /// <summary>
        /// 关闭打散/切割生成的波次
        /// </summary>
        private void CloseOriginalWave()
        {
            // Changes the wave only in memory; AutoFillModelData is called with the work context
            // after the status is set.
            Wave.WAVE_STATUS_SC = CommonStatus.Closed.ToString();
            CommonMethod.AutoFillModelData(Wave, unity, true, true);
        }

        /// <summary>
        /// 获取打散/切割波次所含订单信息
        /// </summary>
        private System.Collections.Generic.List<WaveRenturn> GetWaveRenturns()
        {
            var orders = repo.GetByQuery<v_shipping_list>(x => x.WAVE_ID == Wave.WAVE_ID).ToList();
            if (orders.Any())
            {
                //拿排序类型
                var pageInfos = CommonMethod.SplitSortField(GetPageInfo());
                // Sorts by the small template's rotation rules; the result keeps only each order's
                // ID, in sorted order.
                orders = CommonMethod.OrderByType(orders, pageInfos).ToList();
                return orders.Select(x => new WaveRenturn { SHIPPING_ORDER_ID = x.SHIPPING_ORDER_ID }).ToList();
            }
            else
            {
                return new System.Collections.Generic.List<WaveRenturn>();
            }
        }

        /// <summary>
        /// 获取排序规则
        /// </summary>
        private PageInfo GetPageInfo()
        {
            // Each rotation row adds "field mode,". Example: rows (A, ASC) and (B, DESC) give "A
            // ASC,B DESC," with a trailing comma. Returns null when the template has no rows.
            var rule = repo.GetByQuery<wave_template_rotation>(x => x.WAVE_TEMPLATE_ID == SmallWaveTemplate.WAVE_TEMPLATE_ID);
            if (rule.Any())
            {
                var info = new StringBuilder();
                foreach (var item in rule)
                {
                    info.Append(item.WAVE_SORT_FIELD + " " + item.SORT_MODE_SC + ",");
                }
                return new PageInfo
                {
                    SortField = info.ToString()
                };
            }
            else
            {
                return null;
            }
        }
    }
}
