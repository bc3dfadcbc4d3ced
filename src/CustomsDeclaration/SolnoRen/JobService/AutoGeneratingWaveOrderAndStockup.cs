/*
 * Builds waves from the requested V1 wave templates and then stocks them up, as a job bound to the
 * zones in the request. Handle first checks that the zones have locations and that no wave
 * stock-up detail on those locations is still New or PartStockup. It then loads the templates and
 * requires each to have generation time 60. Any failed check throws a BusinessException before a
 * wave is made, while template and stock-up failures are only logged, so one bad template or wave
 * does not stop the others.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.Framework.Ioc.Castle;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.QueryParameter;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Configurer;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.WorkTask;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.ExternalAccess.SolnoRen;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.JobService
{
    /// <summary>
    /// 按货位范围自动生成波次和备货单
    /// </summary>
    public class AutoGeneratingWaveOrderAndStockup : BaseJobService<AutoGeneratingWaveOrderAndStockupDTO>
    {
        WHConfigQueryDTO _whConfigQueryDTO;

        List<string> _waveTemplateIds;

        /// <summary>
        /// Loaded on first read and kept for the life of this instance.
        /// </summary>
        WHConfigQueryDTO WhConfigQueryDTO
        {
            get
            {
                if (this._whConfigQueryDTO == null)
                {
                    this._whConfigQueryDTO = CommonMethod.GetWh(unityContainer);
                }
                return this._whConfigQueryDTO;
            }
        }


        public AutoGeneratingWaveOrderAndStockup(IWmsWorkContext unityContainer) : base(unityContainer)
        {
            _waveTemplateIds = new List<string>();
        }

        protected override Dictionary<string, object> BuildSearch()
        {
            return new Dictionary<string, object>()
            {
                {"WAVE_TEMPLATE_ID", request.WAVE_TEMPLATE }
                ,
                {"ROW_VERSION", "V1" }
            };
        }

        /// <summary>
        /// The steps its checks and its sibling (TALNEDOR's WaveTemplateCreatOrderAndStockupProcess) show: the zones'
        /// locations, no wave still being stocked up on them, the new (V1) templates of the request that only group
        /// waves (generation time 60), the waves of each template (a template that fails is logged and skipped),
        /// then the stock-up of the waves made (a wave that fails is logged).
        /// </summary>
        protected override void Handle()
        {
            var locIds = CheckZoneIsHaveLoc(repository);
            CheckZoneIsHavaPickingWave(repository, locIds);
            var waveTemplates = repository.GetByPage<wave_template>(BuildSearchParameters<wave_template>()).ToList();
            CheckWaveTemplates(waveTemplates);
            _waveTemplateIds = waveTemplates.Select(c => c.WAVE_TEMPLATE_ID).ToList();

            var waveIds = new List<string>();
            foreach (var waveTemplateId in _waveTemplateIds)
            {
                try
                {
                    // ExecWave is called with true for each template, and the wave ids it returns
                    // are gathered across all templates.
                    waveIds.AddRange(unityContainer.Resolve<IShippingWaveService>().ExecWave(waveTemplateId, true));
                }
                catch (Exception ex)
                {
                    AddErrorLog($"波次模板(新)：{waveTemplateId} 生成的波次单失败：{ex.Message}");
                }
            }
            // When every template failed or none yielded a wave, stock-up is skipped.
            if (waveIds.Count == 0)
            {
                return;
            }
            // Only results with IS_OK "N" are logged; waves that stocked up need no further step
            // here.
            foreach (var result in unityContainer.Resolve<IWaveStockupService>().WaveAutoStockup(waveIds, WhConfigQueryDTO).Where(a => a.IS_OK == "N"))
            {
                AddErrorLog($"波次单：{result.DATA_ID} 备货失败：{result.ERROR_MSG}");
            }
        }

        List<string> CheckZoneIsHaveLoc(CrudRepository repo)
        {
            // The zone list drops empty entries, and locations from all the zones are merged and
            // de-duplicated.
            List<string> zoneIds = request.ZONE_ID.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var locIds = repo.GetByQuery<location>(c => zoneIds.Contains(c.ZONE_ID), true, false).Select(c => c.LOC).Distinct().ToList();
            // An empty location list stops the job, and the message shows the request's zone list
            // as given.
            if (StringHelper.IsEmpty(locIds))
            {
                throw new BusinessException("储区  " + request.ZONE_ID + " 下没有货位");
            }
            return locIds;
        }

        void CheckZoneIsHavaPickingWave(CrudRepository repo, List<string> locIds)
        {
            var stockStatus = new List<int>()
            {
                OrderStockupStatus.New,
                OrderStockupStatus.PartStockup
            };
            // A matching detail blocks only when it carries a wave id, so details without one on
            // these locations do not stop the job.
            if (repo.GetQueryableByQuery<v_shipping_stockup_detail>(c => locIds.Contains(c.LOC) && stockStatus.Contains(c.STOCKUP_STATUS_SC) && !string.IsNullOrEmpty(c.WAVE_ID), true).Count() > 0)
            {
                throw new BusinessException("储区" + request.ZONE_ID + " 下存在拣货中的波次单");
            }
        }

        void CheckWaveTemplates(List<wave_template> waveTemplates)
        {
            if (StringHelper.IsEmpty(waveTemplates))
            {
                throw new BusinessException("请配置波次模板(新)");
            }
            // One template with any other generation time rejects the whole batch, not just that
            // template.
            if (waveTemplates.Any(c => c.WAVE_GENERATE_TIME != "60"))
            {
                throw new BusinessException("请配置波次生成时机为: 只组播不备货的波次模板");
            }
        }
    }
}
