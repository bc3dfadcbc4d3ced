using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect.DTO;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.WaveTemplate;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Contract.WMS7;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.SimulateFunction
{
    public partial class SearchWaveOrderData : IHasDataCollect
    {
        private CrudRepositoryBase repo;

        private IBusinessFunctionDataCollectFactory dataCollectFactory;

        private Dictionary<string, SearchWaveOrderDataOutputDTO> outputs;

        private Dictionary<string, List<SearchWaveOrderDataDTO>> waveOrderData;
        private Dictionary<string, List<shipping_pick_detail>> allPicks;
        private Dictionary<string, List<shipping_stockup_detail>> allStockups;

        private wave_template template;

        public SearchWaveOrderData(CrudRepositoryBase repo)
        {
            this.repo = repo;
            this.outputs = new Dictionary<string, SearchWaveOrderDataOutputDTO>();
            this.waveOrderData = new Dictionary<string, List<SearchWaveOrderDataDTO>>();
            allPicks = new Dictionary<string, List<shipping_pick_detail>>();
            allStockups = new Dictionary<string, List<shipping_stockup_detail>>();
        }

        public void SetDataCollectFactory(IBusinessFunctionDataCollectFactory dataCollectFactory)
        {
            this.dataCollectFactory = dataCollectFactory;
        }

        /// <summary>
        /// Gathers the order data for one wave, skips removed orders, and records the SearchOrder
        /// step once for each data collect.
        /// </summary>
        public void Execute(string waveId, wave_template template, SplitAndCreateWaveDTO data)
        {
            // The output entry is created once per wave id, so calling again for the same wave
            // keeps the existing entry.
            if (!outputs.ContainsKey(waveId)) outputs.Add(waveId, new SearchWaveOrderDataOutputDTO());
            this.template = template;

            #region 查询波次订单数据
            List<string> ordIds = data.OrderIds;
            // This removes items from data.OrderIds itself, so the caller's list is also
            // shortened.
            if (data.RemoveOrderIds != null) ordIds.RemoveAll(n => data.RemoveOrderIds.Contains(n));

            List<SearchWaveOrderDataDTO> waveOrders = GetWaveOrderData(ordIds, waveId);
            #endregion
            #region 结果判断
            SearchWaveOrderDataOutputDTO output = CalculatorOutput(waveId, ordIds, waveOrders);
            output.RemoveOrderIds=data.RemoveOrderIds;
            // The step is only recorded when no real collect exists for this function yet, so a
            // second call does not add the step again.
            if (!dataCollectFactory.Data.Contains(FunctionName.SearchWaveOrderData))
            {
                dataCollectFactory.Create(FunctionName.SearchWaveOrderData, SearchWaveOrderDataStep.SearchOrder.Code()).Collect(data.WaveId, output);
            }
            #endregion
        }
    }
}
