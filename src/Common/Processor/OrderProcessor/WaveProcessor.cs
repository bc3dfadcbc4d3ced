/*
 * Wave step of the outbound order flow. The step itself does no detail work. Going through it only
 * sets or clears the order's wave flags, and SetWaveId stamps a wave id on the loaded order.
 * DoUdfNextFlow takes a list of waves, gathers their shipping orders and runs the customized
 * outbound flow, limited to auto-executing steps, on each of them, logging rather than throwing on
 * a per-order failure.
 */
using Dapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.UoF.Transaction;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.Data;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inspection;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Platform;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    /// <summary>
    /// 波次
    /// </summary>
    public class WaveProcessor : OutboundFlowAbstratorProcessor
    {
        public WaveProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// The getter always yields a new empty list, so a value assigned here is passed to the
        /// base but never read back through this property.
        /// </summary>
        public override List<int> AllDetailStatus { get => new List<int>(); set => base.AllDetailStatus = value; }

        public override int Step => OrderOptionStep.Wave;

        public override string Description => "波次".R();

        public void SetWaveId(string waveId)
        {
            Order.WAVE_ID = waveId;
        }

        protected override void Processor()
        {

        }

        protected override void CancelProcessor()
        {

        }

        /// <summary>
        /// When IsForward is false the order is marked as waved and keeps its wave id; when it is
        /// true the wave id is cleared and the flag is set to N.
        /// </summary>
        protected override void UpdateOrderInfo()
        {
            if (!IsForward)
            {
                Order.IS_WAVE = "Y";
            }
            else
            {
                Order.WAVE_ID = null;
                Order.IS_WAVE = "N";
            }
        }

        public void DoUdfNextFlow(List<string> waveIds, Action<IOutboundFlowProcessor> initProcess = null)
        {
            if (waveIds.Count == 0)
            {
                return;
            }
            var waveId = waveIds.First();
            // Orders from all given waves are collected without deduplication, so an order listed
            // in two waves is executed twice.
            var soIds = repo.GetQueryableByQuery<wave_detail>(n => waveIds.Contains(n.WAVE_ID))
                .AsNoTracking()
                .Select(n => n.SHIPPING_ORDER_ID).ToList();
            if (soIds.Count == 0)
            {
                return;
            }

            // The IS_AUTO_EXECUTE = Y condition is handed to the factory along with the order ids.
            DoUdfNextFlow(soIds, new QueryModel
            {
                Items = new List<ConditionItem>
                {
                    new()
                    {
                        Field = "IS_AUTO_EXECUTE",
                        Value = "Y"
                    }
                }
            }, initProcess);
        }

        /// <summary>
        /// Runs the user-defined next flow chosen from the first order on every order; initProcess gives
        /// the flow its related and owner data. A failing order is only logged and the loop goes on.
        /// </summary>
        private void DoUdfNextFlow(List<string> orderIds, QueryModel queryModel, Action<IOutboundFlowProcessor> initProcess)
        {
            // One worker, chosen from the first order, serves every order in the list; a missing
            // factory or worker ends the call silently.
            var worker = unity.Resolve<CustomizedProcessor.ICustomizedProcessorFactory>()?.CreateOutboundFlow(orderIds.First(), queryModel);
            if (worker == null)
            {
                return;
            }
            if (initProcess != null)
            {
                initProcess(worker);
            }
            else
            {
                worker.SetRelatedData(unity.Resolve<Cache.CacheShippingOrderRelatedData>());
                worker.SetOwnerData(unity.Resolve<CacheOwnerInfo>());
            }
            foreach (var orderId in orderIds)
            {
                try
                {
                    worker.Exceute(orderId);
                }
                catch (Exception ex)
                {
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo(orderId + ",DoUdfNextFlow处理失败:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex, false));
                }
            }
        }
    }
}
