/*
 * Serves paged inventory-move queries enriched with their children. GetInvMoveQuery reads one page
 * of inv_move, maps it to DTOs, then fetches every plan detail and every move detail of that page
 * in two batched queries keyed on the page's MOVE_IDs. It then attaches each move's children in
 * memory, so the database is hit three times regardless of page size. GetInvMovePlanDetailsById
 * returns the plan details of a single move.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Extensions.EntityFrameworkCoreDemo.Modules.EntityFramework.CoreDemo.Framework;
using SCM.WMS7.DTO.CustomsDeclaration.DALVAVEX;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models.TT.DALVAVEX;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.SequenceNumber;
using SCM.WMS7.Service.Common.TT.DALVAVEX;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex.InvMove
{
    public class MovePlanProcess : AppServiceBase
    {
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;

        public MovePlanProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // The repository is resolved once and reused by both queries of this instance.
            this._repo = unity.Resolve<CrudRepositoryBase>();
        }

        public List<InvMoveExtendQueryDTO> GetInvMoveQuery(SearchParameters search)
        {
            List<InvMoveExtendQueryDTO> invMoves = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.inv_move>, List<InvMoveExtendQueryDTO>>(
                _repo.GetByPage<SCM.WMS7.Model.Models.inv_move>(search, "", true).ToList());

            //批量装载搬运计划
            List<string> moveIds = invMoves.Select(x=>x.MOVE_ID).ToList();

            // 装载搬运计划
            List<InvMovePlanDetailQueryDTO> invMovesPlanDetails = WmsAutoMapper.Mapper.Map<
                List<SCM.WMS7.Model.Models.TT.DALVAVEX.inv_move_plan_detail>,List<InvMovePlanDetailQueryDTO>>(
                    _repo.GetByQuery<SCM.WMS7.Model.Models.TT.DALVAVEX.inv_move_plan_detail>(x => moveIds.Contains(x.MOVE_ID), true, true));

            // 加载搬运明细
            List<InvMoveDetailQueryDTO> invMoveDetails = WmsAutoMapper.Mapper.Map<
                List<SCM.WMS7.Model.Models.inv_move_detail>, List<InvMoveDetailQueryDTO>>(
                    _repo.GetByQuery<SCM.WMS7.Model.Models.inv_move_detail>(x => moveIds.Contains(x.MOVE_ID), true, true));

            // Children are matched by MOVE_ID in memory; a move with no children gets empty lists
            // rather than null.
            foreach (var invMove in invMoves) 
            {
                invMove.InvMovePlanDetails =
                    invMovesPlanDetails.Where(x => x.MOVE_ID == invMove.MOVE_ID).ToList();
                invMove.InvMoveDetails = invMoveDetails.Where(x => x.MOVE_ID == invMove.MOVE_ID).ToList();
            }
            return invMoves;
        }

        public List<inv_move_plan_detail> GetInvMovePlanDetailsById(string moveId)
        {
            return _repo.GetByQuery<inv_move_plan_detail>(x => x.MOVE_ID == moveId, true, false);
        }
    }
}
