/*
 * Builds and caches the minimum and maximum limit checks for one wave template. Each list is
 * created on its first property read and reused afterwards. The minimum list always has six
 * checks, including order count. The maximum list has six checks, plus the maximum order count
 * check only when that has been switched on.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.WaveTemplateLimit
{
    /// <summary>
    /// 波次模板限制创建者
    /// </summary>
    public class WaveTemplateLimitBuilder
    {
        wave_template template;
        List<MinWaveTemplateLimit> minLimits;        
        List<MaxWaveTemplateLimit> maxLimits;

        /// <summary>
        /// The list is built once from the template and then cached; later changes do not rebuild
        /// it.
        /// </summary>
        public List<MinWaveTemplateLimit> MinLimits
        {
            get
            {
                if (minLimits == null)
                {
                    minLimits = this.GetMinLimits();
                }
                return this.minLimits;
            }
        }

        public List<MaxWaveTemplateLimit> MaxLimits
        {
            get
            {
                if (maxLimits == null)
                {
                    maxLimits = this.GetMaxLimits();
                }
                return this.maxLimits;
            }
        }

        /// <summary>
        /// This flag is read only while the maximum list is being built. Set it through
        /// ResetIsUseOrderCount before the first MaxLimits read.
        /// </summary>
        private bool _isUseOrderCount;

        public WaveTemplateLimitBuilder(wave_template template)
        {
            this.template = template;
            _isUseOrderCount = false;
        }

        private List<MinWaveTemplateLimit> GetMinLimits()
        {
            return new List<MinWaveTemplateLimit> {
                new MinGrossWeightLimit(this.template),
                new MinLineCountLimit(this.template),
                new MinOrderCountLimit(this.template),
                new MinOrderQtyLimit(this.template),
                new MinSkuCountLimit(this.template),
                new MinVolumeLimit(this.template) };
        }

        private List<MaxWaveTemplateLimit> GetMaxLimits()
        {
            var rst = new List<MaxWaveTemplateLimit>();
            rst.Add(new MaxGrossWeightLimit(this.template));
            rst.Add(new MaxLineCountLimit(this.template));
            rst.Add(new MaxOrderQtyLimit(this.template));
            rst.Add(new MaxSkuCountLimit(this.template));
            rst.Add(new MaxVolumeLimit(this.template));
            rst.Add(new MaxCustomerCountLimit(this.template));

            if (this._isUseOrderCount)
                rst.Add(new MaxOrderCountLimit(this.template));

            return rst;
        }

        /// <summary>
        /// 重设所有最大限制
        /// </summary>
        /// <param name="newMaxLimits">新限制</param>
        public void ResetMaxLimits(List<MaxWaveTemplateLimit> newMaxLimits)
        {
            // This replaces the cached list outright; passing null makes the next MaxLimits read
            // rebuild it from the template.
            this.maxLimits = newMaxLimits;
        }

        /// <summary>
        /// 是否使用订单总数
        /// </summary>
        /// <param name="isUserOrderCount">是否使用 true:使用 false:不使用</param>
        public void ResetIsUseOrderCount(bool isUserOrderCount)
        {
            // If MaxLimits has already been read, this has no effect until ResetMaxLimits(null)
            // clears the cache.
            this._isUseOrderCount = isUserOrderCount;
        }
    }
}
