/*
 * Picks the lot attributes for an assembly order. A lot set through SetLotId wins; otherwise the
 * lot comes from the order's pick details for the first main-component SKU, taking only rows in a
 * pickable status. The chosen lot code is then looked up as a lot_attribute, and null comes back
 * when no lot is found. SetLotId holds only for the next Generate call, which clears it.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.CustomizedExtension;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GenerateLot.Customized
{
    public class FirstMainConponentAssemblyOrderToGenerateLot: IGenerateLot
    {
        private IAssemblyService _assemblyService;
        private CrudRepositoryBase _repo;
        private IWmsWorkContext _unity;
        private string _lotId;

        public FirstMainConponentAssemblyOrderToGenerateLot(IWmsWorkContext unity, IAssemblyService assemblyService)
        {
            _unity = unity;
            _assemblyService = assemblyService;
            _repo = unity.Resolve<CrudRepositoryBase>();
        }

        public void SetLotId(string lotId)
        {
            _lotId = lotId;
        }

        public lot_attribute Generate()
        {
            // BomDetails keeps its own order, so the first row flagged "Y" is used. With no such
            // row and no lot set, the result is null.
            var firstMainConponentDetail = _assemblyService.BomDetails.FirstOrDefault(n => n.IS_MAIN_CONPONENT == "Y");
            string defaultLot = null;

            if (!string.IsNullOrEmpty(_lotId))
            {
                defaultLot = _lotId;
            }
            else if (firstMainConponentDetail != null)
            {
                string assemblyId = _assemblyService.Order.ASSEMBLY_ID;
                // Only pick rows in these four statuses count; rows in any other status are
                // ignored.
                var canAssemblyStatus = new List<string>()
                {
                   AssemblyOrderStatus.PartPicked.ToString(),
                   AssemblyOrderStatus.Picked.ToString(),
                   AssemblyOrderStatus.Moved.ToString(),
                   AssemblyOrderStatus.PartAssemlby.ToString()
                };
                // FirstOrDefault has no ordering, so when several pick rows match, the query
                // decides which lot is taken.
                defaultLot = _repo.GetQueryableByQuery<assembly_pick_detail>(n => n.ASSEMBLY_ID == assemblyId && n.SKU_ID == firstMainConponentDetail.SKU_ID && canAssemblyStatus.Contains(n.ASSEMBLY_STATUS), false)
                    .Select(n => n.LOT).FirstOrDefault();
            }

            // Cleared whether or not a lot is found, so a later Generate falls back to the order
            // lookup unless SetLotId is called again.
            _lotId = null;

            if (!string.IsNullOrEmpty(defaultLot))
            {
               return _repo.Get<lot_attribute>(n => n.LOT == defaultLot, false);
            }

            return null;
        }
    }
}
