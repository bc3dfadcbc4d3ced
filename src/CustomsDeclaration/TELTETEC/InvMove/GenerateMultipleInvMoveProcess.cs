/*
 * Builds inventory move details for several pallet moves at once. Init keeps the requested
 * LpnMoveDTO list and loads every vinventory row with available quantity above zero for the
 * distinct, non-empty pallet ids. GetProcessData turns those rows into InvMoveDetailEditDTO items.
 * It stamps each item with the source position, target position and target location of its
 * pallet's move. Init must run first, and GetInvs hands back the same loaded list.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Inventory;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.General;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.InvMove
{
    public class GenerateMultipleInvMoveProcess : IGenerateInvMoveProcess
    {
        private CrudRepositoryBase _repo;
        private LocProcessor _locProcessor;
        private List<LpnMoveDTO> _datas;
        private List<vinventory> Invs;
        public GenerateMultipleInvMoveProcess(
            CrudRepositoryBase repo,
            LocProcessor locProcessor
           
        )
        {
            _repo = repo;
            _locProcessor = locProcessor;
        }

        /// <summary>
        /// Takes the requested moves and reads their pallets' movable stock (available quantity above zero), as
        /// GenerateInvMoveProcess.PreloadData does for one move.
        /// </summary>
        public void Init(List<LpnMoveDTO> datas)
        {
            _datas = datas;
            // Null or empty pallet ids are dropped and repeats removed before they are used in the
            // Contains filter.
            var lpnIds = datas.Select(x => x.LPN_ID).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            Invs = _repo.GetQueryableByQuery<vinventory>(x => lpnIds.Contains(x.LPN_ID) && x.AVAILABLE_QTY > 0).ToList();
        }

        public List<InvMoveDetailEditDTO> GetProcessData()
        {
            List<InvMoveDetailEditDTO> invMoveDetail = Invs.BuildInvMoveDetailEditDto();
            foreach (var detail in invMoveDetail)
            {
                // The first move with a matching LPN_ID is used, so when a pallet has several
                // inventory rows they all get the same positions and TO_LOC.
                var data = _datas.FirstOrDefault(x => x.LPN_ID == detail.LPN_ID);
                detail.PHYSICS_ACTUAL_LOC = data.FROM_POSITION.POSITION;
                detail.PHYSICS_ACTUAL_TO_LOC = data.TO_POSITION.POSITION;
                detail.TO_LOC = data.TO_POSITION.LOC;
            }
            return invMoveDetail;
        }

        public List<vinventory> GetInvs()
        {
            return Invs;
        }
        
    }
}
