/*
 * Loads the stockup details of one shipping order whose stockup status is still New or
 * PartStockup, keeping only the given line ids. Init must set the order info before GetProcessData
 * queries it through the injected repository.
 */
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingStockupProcess
{
    public class DefaultGenerateStockupDetailConfirmDataProcess : IGenerateShippingStockupDetailDataProcess, Quantum.Applications.Process.GenerateData.IGenerateDataProcess<List<shipping_stockup_detail>>
    {
        private CrudRepositoryBase repo;
        private OrderIdInfo orderIdInfo;
        public DefaultGenerateStockupDetailConfirmDataProcess(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void Init(OrderIdInfo orderIdInfos)
        {
            this.orderIdInfo = orderIdInfos;
        }

        public List<shipping_stockup_detail> GetProcessData()
        {
            int[] uncompletedStockupStatus = { DTO.Enum.OrderStockupStatus.New, DTO.Enum.OrderStockupStatus.PartStockup };
            // An empty LineIds list matches no row, so the result is empty. orderIdInfo is read
            // when this query runs, so calling it before Init fails on a null field.
            return this.repo.GetByQuery<shipping_stockup_detail>(
                w => w.SHIPPING_ORDER_ID == this.orderIdInfo.OrderId
                && orderIdInfo.LineIds.Contains(w.LINE_ID)
                && uncompletedStockupStatus.Contains(w.STOCKUP_STATUS_SC)
                );
        }
    }
}
