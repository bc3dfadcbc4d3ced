/*
 * Validates a wave and its template, then hands off to a subclass. The constructor resolves the
 * unit of work and the cached data services from the work context into protected fields that
 * subclasses share. Exceute runs a fixed sequence: Reset, register the wave id, check that the
 * wave exists, register the wave's template id, check that the template exists, then call the
 * subclass's Process. A missing wave or template stops the run with a BusinessException before
 * Process is reached. Subclasses can therefore read the wave and its template from the caches
 * inside Process without checking them again.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.BusinessDTOs;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataFillService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound.Wave;
using System;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor
{
    /// <summary>
    /// 波次处理器抽象类
    /// </summary>
    public abstract class WaveFlowAbstratorProcessor : IProcessor
    {
        /// <summary>
        /// 工作单元
        /// </summary>
        protected readonly IWmsWorkContext unity;

        /// <summary>
        /// 数据库上下文
        /// </summary>
        protected UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWork;
        /// <summary>
        /// 波次缓存服务
        /// </summary>
        protected IWaveRelatedData relatedData;
        /// <summary>
        /// 发货单缓存服务
        /// </summary>
        protected CacheShippingOrderRelatedData orderRelatedData;
        /// <summary>
        /// 波次模板缓存数据服务
        /// </summary>
        protected CacheWaveTemplateData waveTemplateData;
        /// <summary>
        /// 货主缓存数据服务
        /// </summary>
        protected CacheOwnerInfo ownerInfo;
        /// <summary>
        /// 合作伙伴缓存数据服务
        /// </summary>
        protected CacheParterData partnerInfo;
        /// <summary>
        /// 分配策略缓存数据服务
        /// </summary>
        protected CacheRuleInfo airi;

        /// <summary>
        /// Backing field for FillDataService; it stays null until that property is first read.
        /// </summary>
        private BaseService baseService;

        /// <summary>
        /// Y值填充服务
        /// </summary>
        protected BaseService FillDataService
        {
            get
            {
                // Created on first access and then reused for the life of this processor instance.
                if (baseService == null)
                {
                    baseService = new BaseService();
                }
                return baseService;
            }
        }

        /// <summary>
        /// 波次处理器抽象类构造函数,构造子类都要调用
        /// </summary>
        /// <param name="unity">工作单元.</param>
        public WaveFlowAbstratorProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            // Each subclass must call this constructor, because Exceute and the checks use these
            // fields without null guards.
            unitOfWork = unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
            relatedData = unity.Resolve<IWaveRelatedData>();
            orderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            waveTemplateData = unity.Resolve<CacheWaveTemplateData>();
            ownerInfo = unity.Resolve<CacheOwnerInfo>();
            partnerInfo = unity.Resolve<CacheParterData>();
            airi = unity.Resolve<CacheRuleInfo>();
        }

        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="waveId">波次单ID</param>
        public virtual void Exceute(string waveId)
        {
            // Reset runs before any registration, so a subclass can clear per-run state before the
            // next wave is loaded; the base version does nothing.
            Reset();
            relatedData.Register(waveId);
            //检测波次单是否存在
            CheckExist();
            // GetOrder() is dereferenced here, so CheckExist must run first; otherwise a missing
            // wave would surface as a NullReferenceException instead of the BusinessException.
            waveTemplateData.Register(relatedData.GetOrder().WAVE_TEMPLATE_ID);
            CheckTemplateExist();
            // Reached only when both the wave and its template were found.
            Process();
        }

        /// <summary>
        /// 处理
        /// </summary>
        protected abstract void Process();

        /// <summary>
        /// 检测波次
        /// </summary>
        protected void CheckExist()
        {
            if (relatedData.GetOrder() == null)
            {
                // The message includes the wave id that was just registered, so the failing id is
                // reported.
                throw new BusinessException(String.Format(C.R("{0}[{1}]不存在或已删除"), C.R("WAVE_ID"), relatedData.WaveId));
            }
        }

        /// <summary>
        /// 检测波次模板
        /// </summary>
        protected void CheckTemplateExist()
        {
            if (waveTemplateData.GetWaveTemplate() == null)
            {
                // Reports the template id taken from the wave, which tells a missing template
                // apart from a missing wave.
                throw new BusinessException(String.Format(C.R("{0}[{1}]不存在或已删除"), C.R("WAVE_TEMPLATE_ID"), waveTemplateData.WaveTemplateId));
            }
        }

        /// <summary>
        /// 重置
        /// </summary>
        protected virtual void Reset()
        {
        }


    }
}
