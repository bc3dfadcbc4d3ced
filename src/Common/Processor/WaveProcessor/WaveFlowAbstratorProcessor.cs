/*
 * Base flow for processors that act on one wave. Exceute calls Reset, registers the wave ID with
 * relatedData, and stops with a BusinessException if the wave is missing. It then registers the
 * wave's template ID with waveTemplateData and stops the same way if the template is missing. Only
 * after both checks pass does it call the subclass's Process. Subclasses reach the wave, its
 * template and the other caches through the shared protected fields.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor
{
    public abstract class WaveFlowAbstratorProcessor : IProcessor
    {
        protected readonly IWmsWorkContext unity;
        protected UnitOfWorkWrap<scmwmsContext> unitOfWork;
        protected IWaveRelatedData relatedData;
        protected CacheShippingOrderRelatedData orderRelatedData;
        protected CacheWaveTemplateData waveTemplateData;
        protected CacheOwnerInfo ownerInfo;
        protected CacheParterData partnerInfo;
        protected CacheRuleInfo airi;
        private BaseService baseService;

        protected abstract void Process();

        /// <summary>
        /// Builds one BaseService on the first read and returns that same instance on every later
        /// read.
        /// </summary>
        protected BaseService FillDataService
        {
            get
            {
                if (baseService == null)
                {
                    baseService = new BaseService();
                }
                return baseService;
            }
        }

        public virtual void Exceute(string waveId)
        {
            // Runs before registration so a reused processor can clear state from an earlier wave;
            // the base version does nothing.
            Reset();
            relatedData.Register(waveId);
            CheckExist();
            // The template ID is read from the registered wave, so CheckExist must come first; a
            // missing wave would otherwise fail here on a null reference instead of raising the
            // BusinessException.
            waveTemplateData.Register(relatedData.GetOrder().WAVE_TEMPLATE_ID);
            CheckTemplateExist();
            // Reached only when both the wave and its template were found.
            Process();
        }

        /// <summary>
        /// 波次是否存在
        /// </summary>
        protected void CheckExist()
        {
            if (relatedData.GetOrder() == null)
            {
                // The message is built from the resource key WAVE_ID and the wave ID that was
                // registered.
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("WAVE_ID"), relatedData.WaveId));
            }
        }

        /// <summary>
        /// 波次模板是否存在
        /// </summary>
        protected void CheckTemplateExist()
        {
            if (waveTemplateData.GetWaveTemplate() == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("WAVE_TEMPLATE_ID"), waveTemplateData.WaveTemplateId));
            }
        }

        #region 子类找不到合适的实现重写

        /// <summary>
        /// Empty by default; subclasses override it only when they hold per-run state.
        /// </summary>
        protected virtual void Reset()
        {
        }

        #endregion
    }
}
