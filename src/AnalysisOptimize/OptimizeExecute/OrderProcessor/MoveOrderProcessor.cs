/*
 * Turns replenishment rows that carry inventory into two move orders for each owner, both tagged
 * with the piece-location optimize adjustment order's id. The first is a putdown move toward the
 * "MOVETO" location, which is created and allocated at once. The second is a putaway move starting
 * from "MOVETO", with its target location unchecked and allowed to be empty. Process refuses to
 * run when groupCount is not positive or when moves of either type already exist for the
 * adjustment order. SetMoveTaskId(groupCount) runs after every owner's pair has been created.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Convert;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.Enum;
using SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.Relations;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.OptimizeExecute.OrderProcessor
{
    public partial class MoveOrderProcessor : IOrderProcessor
    {
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap;
        private ISkuPieceLocOptimizeAdjRelatedData relatedData;
        private InvMoveServiceNew invMoveService;
        private ISkuPieceLocOptimizeAdjProcessor skuPieceLocOptimizeAdjProcessor;
        public void Process(List<SkuRepInvDTO> skuRepInvs, int groupCount)
        {
            // Only rows with inventory become moves here; rows whose Invs is null are the ones
            // SlottingProcessor picks up.
            var details = skuRepInvs.Where(x => x.Invs != null).ToList();
            if (!details.Any())
            {
                // Returning before the checks means an empty input never throws, even with a zero
                // groupCount or existing moves.
                return;
            }

            CheckGroupCountIsMoreZero(groupCount);

            CheckMoveIsGenerated();

            invMoveService.SetAutoCommit(false);

            // Each owner gets its own putdown and putaway pair; for example, rows for owners A, A
            // and B yield two putdown and two putaway orders.
            foreach (var item in details.GroupBy(x => x.OwnerId))
            {
                // Putdown is created before putaway for the same owner, so the putaway order
                // follows an allocated putdown.
                CreatePutdownOrderAndAllocate(item.ToList());
                CreatePutawayOrder(item.ToList());
            }

            SetMoveTaskId(groupCount);
        }

        private void CreatePutdownOrderAndAllocate(List<SkuRepInvDTO> skuRepInvs)
        {
            // The adjustment order id stored as externalMoveId is the key that
            // CheckMoveIsGenerated searches on.
            var moveDto = new InvMoveDTO()
            {
                ownerid = skuRepInvs.First().OwnerId,
                externalMoveId = relatedData.GetOrder().SKU_PIECE_LOC_OPTIMIZE_ADJ_ID,
                moveTypeSc = AdjMoveType.PiecePickLocOptimizePutdown.Code(),
            };
            var invMoveDetails = invMoveService.GenerateDetailByInvs(moveDto, skuRepInvs.SelectMany(x => x.Invs).ToList(), new InvKey()
            {
                LOC = "MOVETO"
            });

            var baseEditDTO = invMoveService.Generate(moveDto, invMoveDetails);
            invMoveService.CreateAndOneClickAllocate(baseEditDTO.Item1, baseEditDTO.Item2);
        }

        private void CreatePutawayOrder(List<SkuRepInvDTO> skuRepInvs)
        {
            var moveDto = new InvMoveDTO()
            {
                ownerid = skuRepInvs.First().OwnerId,
                externalMoveId = relatedData.GetOrder().SKU_PIECE_LOC_OPTIMIZE_ADJ_ID,
                moveTypeSc = AdjMoveType.PiecePickLocOptimizePutaway.Code(),
            };
            // AutoMapper builds new vinventory objects, so setting LOC to "MOVETO" below leaves
            // the rows' own Invs untouched.
            var invs = WmsAutoMapper.Mapper.Map<List<vinventory>>(skuRepInvs.SelectMany(x => x.Invs).ToList());
            invs.ForEach(x => x.LOC = "MOVETO");
            var invMoveDetails = invMoveService.GenerateDetailByInvs(moveDto, invs);
            // Putaway details skip the target-location check, and the option set below lets them
            // be created with no target location.
            invMoveDetails.ForEach(x=>x.isCheckToLoc=false);

            var baseEditDTO = invMoveService.Generate(moveDto, invMoveDetails);
            invMoveService.SetOptions(new InvMoveOptions() { 
                IsCreateAllowToLocNull = true 
            });
            // Unlike the putdown order, the putaway order is only created here and not allocated.
            invMoveService.Create(baseEditDTO.Item1);
            invMoveService.CreateDetails(baseEditDTO.Item2);
        }

        /// <summary>
        /// 检查分组个数必须大于0
        /// </summary>
        /// <param name="groupCount"></param>
        private void CheckGroupCountIsMoreZero(int groupCount)
        {
            if (groupCount <= 0)
            {
                throw new BusinessException("分组个数必须大于0".R());
            }
        }

        /// <summary>
        /// 检查调整单是否已生成移动单据
        /// </summary>
        private void CheckMoveIsGenerated()
        {
            var moveType = new string[] { AdjMoveType.PiecePickLocOptimizePutdown.Code(), AdjMoveType.PiecePickLocOptimizePutaway.Code() };
            // A single existing move of either type blocks a rerun for this adjustment order.
            if (repo.GetQueryableByQuery<inv_move>(x => x.EXTERNAL_MOVE_ID == relatedData.GetOrder().SKU_PIECE_LOC_OPTIMIZE_ADJ_ID && moveType.Contains(x.MOVE_TYPE_SC)).Any())
            {
                throw new BusinessException(("调整单" + relatedData.OrderId + "零拣位优化移动任务已生成，不允许重复执行").R());
            }
        }
    }
}
