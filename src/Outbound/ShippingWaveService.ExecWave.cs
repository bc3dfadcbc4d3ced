/*
 * Runs wave creation for one wave template and turns its sync results into created wave ids or a
 * business exception. It also exposes query wrappers, each passing search parameters to
 * BaseDataServiceEx.GetQueryModeList with a model type and a DTO type, plus a stock-up call that
 * hands wave order details to WaveStockupService.
 */
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Log.IService;
using SCM.Contract.Message.IService;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.UI;
using SCM.WMS7.DTO.WMSCoreService.DTO;
using SCM.WMS7.Enums;
using SCM.WMS7.Model;
using SCM.WMS7.Model.BIModel;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Inventory;
using SCM.WMS7.Model.Master;
using SCM.WMS7.Model.Outbound;
using SCM.WMS7.Model.Outbound.Qualification;
using SCM.WMS7.Model.Outbound.Replenish;
using SCM.WMS7.Model.RF;
using SCM.WMS7.Model.TMS;
using SCM.WMS7.Model.WMSCoreService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Handler;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.Processor.Specification;
using SCM.WMS7.Service.Common.Processor.WMSMasterData;
using SCM.WMS7.Service.Helper;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingWaveService : IShippingWaveService
    {
        /// <summary>
        /// The isNew flag picks the path: WaveTemplateAppService.CreateWaves, or
        /// OutboundInfoService.ExecWave for the warehouse from CommonMethod.GetWh. Both paths yield
        /// a SyncResult list that is read the same way below.
        /// </summary>
        public List<string> ExecWave(string waveTemplateId, bool isNew = false)
        {
            List<SyncResult> results = null;
            if (isNew)
            {
                CreateWaveAdditionProcessBase addProcess = _unity.Resolve<CreateWaveSameSkuRevokeAdditionProcess>();
                WaveTemplateAppService svc = _unity.Resolve<WaveTemplateAppService>();
                // The additional process is set on the resolved service before CreateWaves, so
                // that it is in place for this run.
                svc.SetAdditionalProcess(addProcess);
                results = svc.CreateWaves(new List<string>() { waveTemplateId }); //创建波次
            }
            else
            {
                var svc = _unity.Resolve<OutboundInfoService>();
                // When _waveOptions is null, TriggerUDFFlow is passed as false.
                svc.SetOutboundInfoOptions(new OutboundInfoOptions() { TriggerUDFFlow = _waveOptions == null ? false : _waveOptions.TriggerUDFFlow });
                results = svc.ExecWave(waveTemplateId, CommonMethod.GetWh(_unity));
            }
            // A null result list counts as a failure and throws the generic Outbound_001151
            // message.
            if (results == null) { throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Outbound_001151")); }
            // A result counts as a success only if IS_OK is "Y" and NEW_ID is non-empty.
            var results1 = results.Where(n => n.IS_OK == "Y" && !string.IsNullOrEmpty(n.NEW_ID)).ToList();
            // NEW_ID can hold several comma-separated ids. For example, successes "W1,W2" and "W3"
            // give ["W1","W2","W3"]. Any "N" entries are ignored once at least one success exists.
            if (results1.Count > 0) { return results1.SelectMany(n => n.NEW_ID.Split(',')).ToList(); }

            // This point is reached when there are no usable successes. Only the first "N" entry's
            // ERROR_MSG is reported.
            var results2 = results.FirstOrDefault(n => n.IS_OK == "N");
            // This covers an empty list, or entries that are all "Y" with an empty NEW_ID. With no
            // "N" entry to report, the generic message is thrown.
            if (results2 == null) { throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Outbound_001151")); }
            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(results2.ERROR_MSG);
        }

        /// <summary>
        /// 查询波次单
        /// </summary>
        public List<SCM.WMS7.DTO.Query.WaveQueryDTO> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            return _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<SCM.WMS7.Model.Models.wave, SCM.WMS7.DTO.Query.WaveQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 查询明细: the wave lines (orders of the waves) matching the search.
        /// </summary>
        public List<SCM.WMS7.DTO.Query.WaveDetailQueryDTO> SearchDetail(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            return _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<SCM.WMS7.Model.Models.v_wave_detail_list, SCM.WMS7.DTO.Query.WaveDetailQueryDTO>(search);
        }

        /// <summary>
        /// 获取波次模板列表
        /// </summary>
        public List<SCM.WMS7.DTO.Query.WaveTemplateQueryDTO> GetWaveTemplateList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            return _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<SCM.WMS7.Model.Models.wave_template, SCM.WMS7.DTO.Query.WaveTemplateQueryDTO>(search);
        }

        /// <summary>
        /// 先拣后播备货: the pick-then-sow stock-up lines of the wave's orders for the wave template, built and saved by
        /// WaveStockupService.SavePickThenSowStockupDetail2Lpn (the one pick-then-sow stock-up builder the tree has).
        /// </summary>
        public List<shipping_stockup_detail> StockupByPickThenShow(List<WaveOrderStockupDetail> details)
        {
            // Order ids are deduplicated, so several detail lines from one shipping order pass
            // that order once. The Template member and the full detail list are passed alongside
            // them.
            return _unity.Resolve<SCM.WMS7.Service.WaveStockupService>().SavePickThenSowStockupDetail2Lpn(Template, details.Select(d => d.SHIPPING_ORDER_ID).Distinct().ToList(), details);
        }
    }
}
