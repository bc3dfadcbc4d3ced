/*
 * Marks a batch of pick detail rows as replenishment-complete and then posts one allocation
 * inventory transaction for each distinct lot, location, LPN and case combination among them. Init
 * must supply the list before Exceute runs, and both steps work on that same list. Inventory calls
 * go through the old unit of work, with the wrapped unit of work's ExecuteSql passed as the update
 * hook.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DAO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.ConfirmReplenishmentAdditionalProcess
{
    public class ConfirmReplenishmentForPickDetailProcess : ICommandProcessor
    {
        private List<shipping_pick_detail> picks;
        private InvTransRecord invTransRecord;

        private UnitOfWork<scmwmsContext> oldUnitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        public ConfirmReplenishmentForPickDetailProcess(UnitOfWork<scmwmsContext> oldUnitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWork, InvTransRecord invTransRecord)
        {
            this.oldUnitOfWork = oldUnitOfWork;
            this.unitOfWork = unitOfWork;
            this.invTransRecord = invTransRecord;
        }

        public void Init(List<shipping_pick_detail> picks)
        {
            this.picks = picks;
        }

        /// <summary>
        /// Status is set on every row first, then inventory is posted from the same rows, so both
        /// steps see an identical set.
        /// </summary>
        public void Exceute()
        {
            Confirm();
            UpdateInventory();
        }

        private void Confirm()
        {
            foreach (var d in picks)
            {
                    d.REPLENISHMENT_STATUS = ReplenishmentStatus.Conmplete.ToString();
            }
        }

        private void UpdateInventory()
        {
            // Rows sharing a key collapse into one call; two picks with ALLOCATED_QTY 4 and 6 at
            // the same lot, location, LPN and case post a single allocation of 10, and null
            // quantities are skipped by Sum.
            foreach (var ds in picks.GroupBy(n => new { n.LOT, n.LOC, n.LPN_ID, n.CASE_ID }))
            {
                // The first row only supplies the key fields for the call; the other rows
                // contribute quantity alone.
                var d = ds.First();
                invTransRecord.ExecuteSpInventory(oldUnitOfWork, d, "shipping_pick_detail", "N", InvOperationType.Allocate, ds.Sum(n => n.ALLOCATED_QTY).GetValueOrDefault(), updateSql: unitOfWork.ExecuteSql);
            }
        }
    }
}
