/*
 * Turns the pick lines of a pallet move into per-serial move records. Exceute loads the New-status
 * serials on the lines' source pallets, and GenerateMoveSerailDetails shares them among the lines
 * and builds one inv_move_serial_detail per serial. The records are then filled from the work
 * context and handed to the unit-of-work wrapper in a single Insert call.
 */
using System;
using System.Linq;
using System.Collections.Generic;


namespace SCM.WMS7.Service.CustomsDeclaration.LF.InvMove
{
    using Quantum.Framework;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.EFEx;
    using SCM.WMS7.Service.Common.Processor;
    using SCM.WMS7.Service.Inv;

    public class AdditionalLpnSerialMoveProcess : IDataProcessor<inv_move_pick_detail>
    {
        private CrudRepositoryBase _repo;

        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        private IWmsWorkContext unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public AdditionalLpnSerialMoveProcess(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, IWmsWorkContext unity)
        {
            this._repo = repo;
            this.unitOfWorkWrap = unitOfWorkWrap;
            this.unity = unity;
        }


        /// <summary>
        /// Fetches serials by source pallet and New status only; matching on SKU happens later, per
        /// group, when the serials are shared out.
        /// </summary>
        private List<inv_serial> LoadInvSerials(List<inv_move_pick_detail> data)
        {
            var lpnIds = data.Select(x => x.LPN_ID).Distinct().ToList();

            var serials = _repo.GetByQuery<inv_serial>(x => lpnIds.Contains(x.LPN_ID) && x.SERIAL_STATUS == CommonStatus.New);

            return serials;
        }

        public void Exceute(List<inv_move_pick_detail> data)
        {
            // A null or empty list returns before any query, so nothing is inserted.
            if (data == null || !data.Any())
            {
                return;
            }

            var invSerialDetails = LoadInvSerials(data);

            List<inv_move_serial_detail> serailDetails = GenerateMoveSerailDetails(data, invSerialDetails);

            // Every record gets its common model fields from the work context before the single
            // Insert of the whole list.
            serailDetails.ForEach(f => CommonMethod.AutoFillModelData(f, unity));

            unitOfWorkWrap.Insert(serailDetails);
        }

        private List<inv_move_serial_detail> GenerateMoveSerailDetails(List<inv_move_pick_detail> datas, List<inv_serial> serialDetails)
        {
            List<inv_move_serial_detail> details = new List<inv_move_serial_detail>();

            // Serials are shared out per SKU and source pallet: within a SKU and pallet, each pick line takes the next MOVE_QTY
            // serials after those already given to earlier lines, so no serial is used twice. For
            // example, lines moving 3 and 2 get serials 1–3 and 4–5.
            foreach (var skuItems in datas.GroupBy(g => new { g.SKU_ID, g.LPN_ID }))
            {
                // Serials keep the order the query returned them in, with no sort, so that order
                // decides which serials each line receives.
                var skuSerials = serialDetails.Where(w => w.SKU_ID == skuItems.Key.SKU_ID && w.LPN_ID == skuItems.Key.LPN_ID).ToList();

                int skip = 0;
                foreach (var d in skuItems)
                {
                    // MOVE_QTY is converted to int, so a fractional quantity is rounded; when
                    // fewer serials are left than the line asks for, Take returns what remains and
                    // no error is raised.
                    var currItemSerails = skuSerials.Skip(skip).Take(Convert.ToInt32(d.MOVE_QTY)).ToList();

                    skip += Convert.ToInt32(d.MOVE_QTY);

                    foreach (var s in currItemSerails)
                    {
                        details.Add(new inv_move_serial_detail()
                        {
                            GUID = CommonMethod.GenerateGUID(),
                            LINE_ID = d.LINE_ID,
                            CASE_ID = s.CASE_ID,
                            LPN_ID = s.LPN_ID,
                            LOC = s.LOC,
                            SKU_ID = s.SKU_ID,
                            OWNER_ID = s.OWNER_ID,
                            SKU_NAME = s.SKU_NAME,
                            MOVE_ID = d.MOVE_ID,
                            SERIAL_NO = s.SERIAL_NO,
                            TO_LOC = d.LOC,
                            TO_CASE_ID = d.CASE_ID,
                            TO_LPN_ID = d.TO_LPN_ID,
                            LOT = d.LOT
                        });

                        // The serial's LPN_ID is switched to the target pallet only after the
                        // record above copied the source pallet, so the record keeps both ends of
                        // the move.
                        s.LPN_ID = d.TO_LPN_ID;
                    }
                }
            }

            return details;
        }
    }
}
