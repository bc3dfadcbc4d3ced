/*
 * Finds the available inventory that matches chosen lines of a move. Init stores the move id and
 * the line ids. GetVinventories then loads those lines, narrows inventory in the database by SKU
 * and location, and filters the result in memory so that each row must fit one single line.
 */
using Autofac;
using AutoMapper;
using Quantum.Caching;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicModelProvider;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.TT;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Hook;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex.InvMove
{
    /// <summary>
    /// 获取拉单
    /// </summary>
    public class GetInventoryProcess : IAssignInv
    {
        private string _moveId;

        private List<decimal> _lineIds;

        private CrudRepositoryBase _repo;

        public GetInventoryProcess( CrudRepositoryBase repo)
        {
            _repo = repo;
        }

        public void Init(string moveId,List<decimal> lineIds)
        {
            _moveId = moveId;
            _lineIds = lineIds;
        }


        /// <summary>
        /// The available stock that the move lines name: same owner, SKU and location, and the
        /// same lot and pallet where the line gives them.
        /// </summary>
        public List<vinventory> GetVinventories()
        {
            var details = _repo.GetByQuery<inv_move_detail>(x => x.MOVE_ID == _moveId && _lineIds.Contains(x.LINE_ID));
            var skuIds = details.Select(x => x.SKU_ID).Distinct().ToList();
            var locs = details.Select(x => x.LOC).Distinct().ToList();
            // This database filter is coarse, because the SKU set and the location set are checked
            // separately. A row can match one line's SKU and another line's location, so the
            // in-memory filter below is still needed. If no lines are found, both sets are empty
            // and nothing is returned.
            var invs = _repo.GetQueryableByQuery<vinventory>(x => skuIds.Contains(x.SKU_ID) && locs.Contains(x.LOC) && x.AVAILABLE_QTY > 0).ToList();
            // Each row must match a single line on owner, SKU and location. For example, a line
            // for SKU A at L1 with no lot matches every lot and pallet of A at L1, while a line
            // that gives lot X matches only lot X.
            return invs.Where(x => details.Any(d => d.OWNER_ID == x.OWNER_ID && d.SKU_ID == x.SKU_ID && d.LOC == x.LOC
                && (string.IsNullOrEmpty(d.LOT) || d.LOT == x.LOT)
                && (string.IsNullOrEmpty(d.LPN_ID) || d.LPN_ID == x.LPN_ID))).ToList();
        }
    }
}
