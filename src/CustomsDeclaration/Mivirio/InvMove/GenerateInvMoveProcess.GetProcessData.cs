/*
 * Builds move lines that take every inventory row on one LPN to a target location while keeping
 * the same LPN. Init stores the LPN and target location and loads that LPN's vinventory rows.
 * GetProcessData then turns each loaded row into one move detail. Init must run first, because
 * GetProcessData loops over the list that Init fills.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Backgroud.InvAvail;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.BLL.FA;
using SCM.WMS7.Service.Common.Cache.EFEx;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio.InvMove
{
    public class GenerateInvMoveProcess : IGenerateInvMoveProcess
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private string toLoc;
        private string lpnId;
        private List<vinventory> invs;

        public GenerateInvMoveProcess(IWmsWorkContext _unity)
        {
            unity = _unity;
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        public void Init(string _lpnId, string _toLoc)
        {
            lpnId = _lpnId;
            toLoc = _toLoc;
            // Loads every vinventory row whose LPN_ID equals the given LPN.
            invs = repo.GetByQuery<vinventory>(x => x.LPN_ID == lpnId, true, false);
        }

        public List<InvMoveDetailEditDTO> GetProcessData()
        {
            List<InvMoveDetailEditDTO> details = new List<InvMoveDetailEditDTO>();
            // The target key reuses the source LPN_ID, so the whole LPN lands at toLoc under the
            // same id.
            InvKeyDTO toInvInfo = new InvKeyDTO
            {
                LOC = toLoc,
                LPN_ID = this.lpnId
            };
            foreach (vinventory inv in invs)
            {
                // The row's full INV_QTY is moved. If the LPN has no rows, the result is an empty
                // list.
                details.Add(inv.BuildInvMoveDetailEditDto(toInvInfo, inv.INV_QTY));
            }
            return details;
        }
    }
}
