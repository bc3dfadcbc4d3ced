/*
 * Validates moving all inventory out of one location into another, then creates the move. Init
 * must store both locations before Execute, because every check reads fromLoc. Validate runs a
 * fixed chain of checks. Each failing check throws a BusinessException naming the source location,
 * and the first failure stops the move.
 */
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using AutoMapper;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public partial class WholeLocMoveProcessor
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;

        private string fromLoc;
        private string toLoc;
        private  List<vinventory> invs;

        public void Init(string fromLoc, string toLoc)
        {
            this.fromLoc = fromLoc;
            this.toLoc = toLoc;
        }


        public void Execute()
        {
            // Validation runs first, so nothing is created when any check throws.
            Validate();
            CreateAndConfirm();
        }



        private void Validate()
        {
            // Runs first so the later checks never see an empty inventory; an empty list would
            // pass the owner check, because zero groups is not more than one.
            CheckInvExist();
            CheckOwnerIsSame();
            CheckQtyIsMatch();
            CheckToLocIsValid();
            CheckHasIncompleteTask();
        }


        private void CheckInvExist()
        {
            if (!Invs.Any())
            {
                throw new BusinessException($"来源货位{fromLoc}库存不存在");
            }
        }

        private void CheckOwnerIsSame()
        {
            // Example: rows owned by A, A and B form two groups and throw; rows all owned by A
            // form one group and pass.
            if (Invs.GroupBy(x => x.OWNER_ID).Count() > 1)
            {
                throw new BusinessException($"来源货位{fromLoc}库存货主不一致");
            }
        }

     
        private void CheckHasIncompleteTask()
        {
            var pickDetailIncompleteQuery = repo.GetQueryableByQuery<shipping_pick_detail>(x => x.LOC == fromLoc && x.ORDER_STATUS_SC < OrderStatus.Picked, false);
            bool checkPickIncomplete = pickDetailIncompleteQuery.Any();


            var replenishmentQuery = repo.GetQueryableByQuery<replenishment>(x => x.FROM_LOC == fromLoc && !new List<string> { "40", "150" }.Contains(x.REPLENISHMENT_STATUS_SC), false);
            bool checkReplenishment = replenishmentQuery.Any();


            var stockupDetailQuery = repo.GetQueryableByQuery<shipping_stockup_detail>(x => x.LOC == fromLoc && x.STOCKUP_STATUS_SC < OrderStockupStatus.Stockup, false);
            bool checkStockupDetail = stockupDetailQuery.Any();
            // The non-short-circuit | means all three queries have already run. Any pick detail
            // not yet picked, any replenishment with a status other than "40" or "150", or any
            // stockup detail below Stockup on the source location blocks the move.
            if (checkPickIncomplete | checkReplenishment | checkStockupDetail)
            {
                throw new BusinessException($"来源货位{fromLoc}有任务占用，无法移动");
            }
        }
    }
}
