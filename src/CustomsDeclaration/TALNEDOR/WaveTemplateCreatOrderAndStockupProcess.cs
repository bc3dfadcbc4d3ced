/*
 * Generates waves from chosen wave templates and can stock them up afterwards. Init stores the
 * template ids, the auto-stock flag and a wave status. Execute loads the "V1" templates among
 * those ids and requires at least one, with every one of them having generate time "60". It then
 * builds waves for each template, logging success or failure per template without stopping. When
 * the flag is "Y", waves of the given template ids that are in the given status are passed to
 * WaveAutoStockup, and each failed result is logged.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.TALNEDOR;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.CustomizationProcess;
using SCM.WMS7.Service.Customs.TALNEDOR;
using SCM.WMS7.Service.TALNEDOR;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.TALNEDOR
{
    /// <summary>
    /// 按模板创建波次单处理类
    /// </summary>
    public partial class WaveTemplateCreatOrderAndStockupProcess
    {
        CrudRepositoryBase repo;
        IWmsWorkContext unity;
        List<string> waveTemplateIds;
        List<wave_template> templates;
        string isAutoStock;
        string status;
        WHConfigQueryDTO wh;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public WaveTemplateCreatOrderAndStockupProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            // The warehouse is read once here and is used in every log line and in the stock-up
            // call.
            wh = CommonMethod.GetWh(unity);
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(List<string> waveTemplateIds, string isAutoStock, string status)
        {
            this.waveTemplateIds= waveTemplateIds;
            this.isAutoStock = isAutoStock;
            this.status = status;
        }

        /// <summary>
        /// 执行逻辑
        /// </summary>
        public void Execute()
        {
            // The checks throw before any wave is generated, so a bad template set creates
            // nothing.
            SetRelationData();
            CheckWaveTemplates();
            GeneratingWaveOrder();
            // Exact match on "Y"; any other value, null included, skips stock-up.
            if (isAutoStock == "Y")
            {
                WaveStockup();
            }
        }

        /// <summary>
        /// 波次生成
        /// </summary>
        private void GeneratingWaveOrder()
        {
            foreach (var item in templates)
            {
                List<string> waveId = new List<string>();
                try
                {
                    // An exception here is caught per template and logged with its message, so one
                    // failing template neither stops the others nor makes Execute throw.
                    waveId = ExecWave(item.WAVE_TEMPLATE_ID);
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo($"仓库：{wh.WH_ID} 波次模板(新)：{item.WAVE_TEMPLATE_ID} 生成的波次单失败：{ex.Message}");
                    continue;
                }

                // An empty result is logged as no wave generated.
                if (!waveId.IsEmpty())
                {
                    LogEx.LogInfo($"仓库：{wh.WH_ID} 波次模板(新)：{item.WAVE_TEMPLATE_ID} 生成的波次单id：{waveId.Plain(100, "|")}");
                }
                else
                {
                    LogEx.LogInfo($"仓库：{wh.WH_ID} 波次模板(新)：{item.WAVE_TEMPLATE_ID} 未生成的波次单");
                }
            }
        }

        /// <summary>
        /// Builds the waves of one template; these are new (V1) templates, so ShippingWaveService
        /// builds them through the new wave template service (isNew).
        /// </summary>
        private List<string> ExecWave(string waveTemplateId)
        {
            return unity.Resolve<IService.IShippingWaveService>().ExecWave(waveTemplateId, true);
        }

        /// <summary>
        /// Stocks up the waves of these templates that are in the given status (WaveAutoStockup);
        /// a wave that fails is logged, as a failing template is above.
        /// </summary>
        private void WaveStockup()
        {
            // Filters on the ids given to Init, not on the loaded templates, so waves of ids
            // dropped by the "V1" filter are still included when their status matches.
            var waveIds = repo.GetQueryableByQuery<wave>(a => waveTemplateIds.Contains(a.WAVE_TEMPLATE_ID) && a.WAVE_STATUS_SC == status)
                .Select(a => a.WAVE_ID).ToList();
            // With no matching waves, the stock-up service is not called.
            if (waveIds.IsEmpty())
            {
                return;
            }
            // Only failed results are logged. This call is not wrapped in a try, so an exception
            // from it leaves Execute after the waves have already been generated.
            foreach (var result in unity.Resolve<IWaveStockupService>().WaveAutoStockup(waveIds, wh).Where(a => a.IS_OK == "N"))
            {
                LogEx.LogInfo($"仓库：{wh.WH_ID} 波次单：{result.DATA_ID} 备货失败：{result.ERROR_MSG}");
            }
        }

        /// <summary>
        /// 获取对应的数据
        /// </summary>
        private void SetRelationData()
        {
            // Ids that match no template, or a template without ROW_VERSION "V1", are dropped here
            // without an error.
            templates = repo.GetByQuery<wave_template>(a => a.ROW_VERSION == "V1" && waveTemplateIds.Contains(a.WAVE_TEMPLATE_ID))
                .ToList();
        }

        /// <summary>
        /// 检查模板本身
        /// </summary>
        private void CheckWaveTemplates()
        {
            if (templates.IsEmpty())
            {
                throw new BusinessException($"仓库：{wh.WH_ID} 请配置波次模板(新)");
            }
            // A single template with a generate time other than "60" fails the whole run.
            if (templates.Any(c => c.WAVE_GENERATE_TIME != "60"))
            {
                throw new BusinessException($"仓库：{wh.WH_ID}请配置波次生成时机为: 只组播不备货的波次模板");
            }
        }

    }
}
