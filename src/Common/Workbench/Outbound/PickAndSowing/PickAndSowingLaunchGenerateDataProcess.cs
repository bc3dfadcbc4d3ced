using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Options;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing
{
    /// <summary>
    /// The orders a pick-and-sow workbench launches: those waiting in its queue (assigned and not processed), in the
    /// order its list gives them, as many as its limit of orders being picked leaves room for.
    /// </summary>
    public class PickAndSowingLaunchGenerateDataProcess : IGenerateDataProcessNew<List<string>>
    {
        private IPickAndSowingWorkbenchService service;
        private int maxProcessingOrderQty;

        /// <summary>
        /// The workbench service (Init'ed on its workbench, with its data source and options) and its limit of orders
        /// being picked (0 or less: none).
        /// </summary>
        public void Init(IPickAndSowingWorkbenchService service, int maxProcessingOrderQty)
        {
            this.service = service;
            this.maxProcessingOrderQty = maxProcessingOrderQty;
        }

        public List<string> GetProcessData()
        {
            var orderIds = service.GetAll(PickAndSowingWorkbenchStatus.已分配未处理).Select(n => n.ORDER_ID).ToList();
            if (maxProcessingOrderQty <= 0)
            {
                return orderIds;
            }
            return orderIds.Take(Math.Max(maxProcessingOrderQty - service.ProcessingOrderIds.Count, 0)).ToList();
        }
    }
}
