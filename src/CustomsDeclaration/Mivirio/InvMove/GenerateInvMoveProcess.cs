/*
 * Builds inventory move lines that send every inventory row on one LPN to a single target
 * location. Init must run first: it stores the LPN and target location and loads the LPN's
 * inventory rows. GetProcessData then turns each row into a move detail that moves the row's full
 * INV_QTY, keyed by the target location and the same LPN.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.InvMove;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio.InvMove
{
    public class GenerateInvMoveProcess : IGenerateInvMoveProcess
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        string toLoc;
        string lpnId;
        List<vinventory> invs;

        public void Init(string _lpnId,string _toLoc)
        {
            lpnId = _lpnId;
            toLoc = _toLoc;
            invs = repo.GetByQuery<vinventory>(x => x.LPN_ID == lpnId, true, false);
        }

        public List<InvMoveDetailEditDTO> GetProcessData()
        {
            List<InvMoveDetailEditDTO> moves = new List<InvMoveDetailEditDTO>();
            var invKey = new InvKeyDTO
            {
                LOC = toLoc,
                LPN_ID = lpnId
            };
            foreach (var item in invs)
            {
                moves.Add(item.BuildInvMoveDetailEditDto(invKey, item.INV_QTY));
            }
            return moves;
        }
    }
}
