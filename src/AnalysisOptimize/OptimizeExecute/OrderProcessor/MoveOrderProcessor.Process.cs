/*
 * Builds and removes the putdown and putaway inventory moves for a piece-pick location
 * optimization adjustment order, using lists of SKU inventory records. Process keeps only records
 * that carry inventories and checks the group size. It also checks that no such moves already
 * exist for the order. Then, for each owner, it creates an allocated putdown move into location
 * "MOVETO" and an unallocated putaway move out of "MOVETO". Last, it stamps task IDs onto pick
 * details that have none, batching them by location order. Cancel looks up both move types by the
 * order's ID and deletes each move, releasing its allocation first unless its status is New.
 */
using SCM.WMS7.DTO.Api;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.AnalysisOptimize.Enum;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.AnalysisOptimize.OptimizeExecute.OrderProcessor
{
    public partial class MoveOrderProcessor : IOrderProcessor
    {
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        private ISkuPieceLocOptimizeAdjRelatedData relatedData;
        private InvMoveServiceNew invMoveService;
        private AnalysisOptimize.SkuPieceLocOptimizeAdj.ISkuPieceLocOptimizeAdjProcessor skuPieceLocOptimizeAdjProcessor;

        public MoveOrderProcessor(
            IWmsWorkContext unity,
            AnalysisOptimize.SkuPieceLocOptimizeAdj.ISkuPieceLocOptimizeAdjProcessor skuPieceLocOptimizeAdjProcessor
            )
        {
            // The four services come from the work context, while the adjustment processor is
            // taken as passed in.
            this.repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            this.unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.relatedData = unity.Resolve<ISkuPieceLocOptimizeAdjRelatedData>();
            this.invMoveService = unity.Resolve<InvMoveServiceNew>();
            this.skuPieceLocOptimizeAdjProcessor = skuPieceLocOptimizeAdjProcessor;
        }

        public void Process(List<SkuRepInvDTO> skuRepInvs, int groupCount)
        {
            // Records with null Invs are dropped; when none remain the method returns before
            // groupCount or existing moves are checked.
            var query = skuRepInvs.Where(x => x.Invs != null).ToList();
            if (!query.Any())
            {
                return;
            }

            this.CheckGroupCountIsMoreZero(groupCount);
            this.CheckMoveIsGenerated();

            // Auto-commit on the move service is switched off before any move is written, and this
            // method does not turn it back on.
            invMoveService.SetAutoCommit(false);
            // The putdown is created before the putaway for each owner, so every owner gets one
            // move of each type.
            foreach (var skuRepInv in query.GroupBy(x => x.OwnerId))
            {
                this.CreatePutdownOrderAndAllocate(skuRepInv.ToList());
                this.CreatePutawayOrder(skuRepInv.ToList());
            }    
            // Runs once after all owners and covers every pick detail with no task ID, not only
            // ones from this call.
            this.SetMoveTaskId(groupCount);
        }

        private void CreatePutdownOrderAndAllocate(List<SkuRepInvDTO> skuRepInvs)
        {
            var invMoveDTO = new InvMoveDTO
            {
                ownerid = skuRepInvs.First().OwnerId,
                externalMoveId = relatedData.GetOrder().SKU_PIECE_LOC_OPTIMIZE_ADJ_ID,
                moveTypeSc = AdjMoveType.PiecePickLocOptimizePutdown.Code(),
            };
            // Details are built from all of this owner's inventories with LOC "MOVETO" given as
            // the target key.
            var moveDetailDatas = invMoveService.GenerateDetailByInvs(
                invMoveDTO,
                skuRepInvs.SelectMany(x => x.Invs).ToList(),
                new InvKey { LOC = "MOVETO" }
            );
            var (generatedMove, generatedMoveDetails) = invMoveService.Generate(invMoveDTO, moveDetailDatas);
            // Unlike the putaway, the putdown is allocated as soon as it is created.
            invMoveService.CreateAndOneClickAllocate(generatedMove, generatedMoveDetails);
        }

        private void CreatePutawayOrder(List<SkuRepInvDTO> skuRepInvs)
        {
            var invMoveDTO = new InvMoveDTO
            {
                ownerid = skuRepInvs.First().OwnerId,
                externalMoveId = relatedData.GetOrder().SKU_PIECE_LOC_OPTIMIZE_ADJ_ID,
                moveTypeSc = AdjMoveType.PiecePickLocOptimizePutaway.Code(),
            };
            // The inventories are mapped into vinventory objects whose LOC is then set to
            // "MOVETO", so the putaway details start from there; no target key is passed.
            var invMoveData = WmsAutoMapper.Mapper.Map<List<vinventory>>(skuRepInvs.SelectMany(x => x.Invs).ToList());
            invMoveData.ForEach(x=>x.LOC = "MOVETO");
            var moveDetailDatas = invMoveService.GenerateDetailByInvs(
                invMoveDTO,
                invMoveData,
                null
            );
            // With no target given, the to-location check is disabled on each detail and the
            // service option allowing a null to-location is set before Create.
            moveDetailDatas.ForEach(x => x.isCheckToLoc = false);
            var (generatedMove, generatedMoveDetails) = invMoveService.Generate(invMoveDTO, moveDetailDatas);
            invMoveService.SetOptions(new Inv.InvMoveOptions()
            {
                IsCreateAllowToLocNull = true,
            });
            invMoveService.Create(generatedMove);
            invMoveService.CreateDetails(generatedMoveDetails);
        }

        private void SetMoveTaskId(int groupCount)
        {
            var noTaskMovePickDetail = unitOfWorkWrap.GetByQuery<inv_move_pick_detail>(x => string.IsNullOrEmpty(x.INV_MOVE_TASK_ID));
            var locIds = noTaskMovePickDetail.Select(x => x.LOC).Distinct().ToList();

            // Each distinct location gets a rank of 1, 2, 3… in order of PK_LOGICAL_LOC, then LOC;
            // e.g. B (logical 1) and A (logical 2) become B=1, A=2.
            var index = 1;
            var sortedLocIds = repo.GetQueryableByQuery<location>(x => locIds.Contains(x.LOC))
                .OrderBy(x => x.PK_LOGICAL_LOC)
                .ThenBy(x => x.LOC)
                .Select(x => new { x.LOC })
                .ToDictionary(
                    x => x.LOC,
                    x => index++
                );

            // Details are sorted by rank, with unranked locations last through int.MaxValue.
            // Position divided by groupCount picks the batch: with 7 details and groupCount 3,
            // positions 0–2, 3–5 and 6 form batches of 3, 3 and 1.
            foreach (var groupByNums in noTaskMovePickDetail
                .OrderBy(x => sortedLocIds.GetValueOrDefault(x.LOC, int.MaxValue))
                .ToList()
                .Select((x, index) => new
                {
                    Value = x,
                    Index = index / groupCount,
                })
                .GroupBy(x => x.Index))
            {
                // Each batch gets its own new GUID as task ID.
                var taskId = CommonMethod.GenerateGUID();
                groupByNums.ForEach(x => x.Value.INV_MOVE_TASK_ID = taskId);
            }
        }

        public void Cancel()
        {
            var id = relatedData.GetOrder().SKU_PIECE_LOC_OPTIMIZE_ADJ_ID;
            var moveTypes = new[]
            {
                AdjMoveType.PiecePickLocOptimizePutaway.Code(),
                AdjMoveType.PiecePickLocOptimizePutdown.Code(),
            };
            var query = repo.GetQueryableByQuery<inv_move>(o => o.EXTERNAL_MOVE_ID == id && moveTypes.Contains(o.MOVE_TYPE_SC));
            // Each move is handled once per distinct ID and status pair.
            foreach (var move in query.Select(s => new { s.MOVE_ID, s.MOVE_STATUS_SC }).Distinct().ToList())
            {
                invMoveService.Init(move.MOVE_ID);
                // Allocation is released only for moves past New; details are then deleted before
                // the move itself.
                if (move.MOVE_STATUS_SC != InvMoveStatus.New)
                {
                    invMoveService.CancelAllocate();
                }
                invMoveService.DeleteDetails();
                invMoveService.Delete();
            }
        }

        private void CheckGroupCountIsMoreZero(int groupCount)
        {
            // Zero or negative group sizes are rejected because the batching in SetMoveTaskId
            // divides positions by this value.
            if (groupCount <= 0)
            {
                throw new BusinessException("分组个数必须大于0".R());
            }
        }

        private void CheckMoveIsGenerated()
        {
            var moveType = new[]
            {
                AdjMoveType.PiecePickLocOptimizePutdown.Code(), 
                AdjMoveType.PiecePickLocOptimizePutaway.Code()
            };
            // Any existing putdown or putaway move that points to this adjustment order's ID
            // blocks a second run.
            if (repo.GetQueryableByQuery<inv_move>(x => x.EXTERNAL_MOVE_ID == relatedData.GetOrder().SKU_PIECE_LOC_OPTIMIZE_ADJ_ID && moveType.Contains(x.MOVE_TYPE_SC)).Any())
            {
                throw new BusinessException(("调整单" + relatedData.OrderId + "零拣位优化移动任务已生成，不允许重复执行").R());
            }
        }
    }
}
