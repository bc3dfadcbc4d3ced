/*
 * Holds the working state for turning consumables records into shipping orders: a repository, an
 * allocation processor, a sku pack service, an owner cache and lists for the resulting shipping
 * order DTOs and the consumables history rows. The one business step loads the consumables_history
 * rows that are not yet confirmed, so that their related pick details can be found afterwards;
 * Exceute is the command entry point the processor pipeline calls.
 */
using Quantum.Framework.WorkContext;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Enums.Allocation;
using SCM.WMS7.Model.Enums.Inv;
using SCM.WMS7.Model.Enums.Movement;
using SCM.WMS7.Model.Enums.Pick;
using SCM.WMS7.Model.Enums.Replenishment;
using SCM.WMS7.Model.Enums.Shipment;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DomainHandlers;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.PreProcess.ShippingOrderPreConsumeDomainHandlers;
using SCM.WMS7.Service.Common.Processor.WaveProcessors.ShipOrderGenProcessors;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.PreProcess
{
    public class ConsumablesGenerateShippingOrderPreProcess : ICommandProcessor
    {
        /// <summary>
        /// 分配TASK 和 分配明细
        /// </summary>
        AllocationProcessor allocationProc;
        List<ShippingOrderEditDTO> shippingOrders;
        /// <summary>
        /// 因为耗材单可能有多条数据，所以需要对耗材明细循环处理，
        /// 该处理形成一个集合，便于之后取出与之相关的提货单明细
        /// </summary>
        List<consumables_history> consumablesHistorys;
        CrudRepositoryBase repo;
        ISkuPackService skuPackService;
        CacheOwnerInfo cacheOwner;
        public void Exceute()
        {
        }

       

        #region 业务方法

        private void GetConsumablesHistorys()
        {
            // Replaces the whole list with every consumables_history row whose CONSUMP_CONFIRM is
            // "N", materialised with ToList; rows with any other value, including null, are left
            // out.
            consumablesHistorys = repo.GetQueryableByQuery<consumables_history>(s => s.CONSUMP_CONFIRM == "N").ToList();
        }
        #endregion

    }
}
