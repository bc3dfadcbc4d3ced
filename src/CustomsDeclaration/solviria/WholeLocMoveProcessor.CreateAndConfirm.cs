/*
 * Moves all positive stock at one location to another location as a single inventory move that is
 * created and confirmed in one call. Init stores the two location codes, and Execute runs the
 * validation checks before building the move. The source inventory rows are loaded once, on first
 * use, and that same list feeds every check and the move itself. Any failed check throws a
 * BusinessException before anything is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public class WholeLocMoveProcessor
    {
        IWmsWorkContext unity;

        CrudRepositoryBase repo;

        string fromLoc;

        string toLoc;

        public WholeLocMoveProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Cached source rows. Init does not clear this cache, so the location read on first access
        /// stays in use for the life of the instance.
        /// </summary>
        List<vinventory> invs;
        private List<vinventory> Invs
        {
            get
            {
                if (invs == null)
                    invs = this.repo.GetByQuery<vinventory>(x => x.LOC == this.fromLoc && x.INV_QTY > 0);
                return invs;
            }
        }

        public void Init(string fromLoc, string toLoc)
        {
            this.fromLoc = fromLoc;
            this.toLoc = toLoc;
        }

        public void Execute()
        {
            // Validation must run first, because CreateAndConfirm reads Invs.First() and takes the
            // head owner from it, which only holds once the existence and single-owner checks
            // pass.
            Validate();
            CreateAndConfirm();
        }

        private void Validate()
        {
            // Runs first so the later checks never work on an empty list.
            CheckInvExist();
            CheckOwnerIsSame();
            CheckQtyIsMatch();
            CheckToLocIsValid();
            CheckHasIncompleteTask();
        }

        private void CreateAndConfirm()
        {
            // The head takes its owner from the first row; CheckOwnerIsSame has already ensured
            // that every row shares that owner.
            InvMoveDTO headMoveDTO = new InvMoveDTO()
            {
                moveTypeSc = MoveType.Normal.Code(),
                ownerid = this.Invs.First().OWNER_ID,
            };

            var invMoveService = this.unity.Resolve<InvMoveServiceNew>();

            // The target is given only as a location key, and both parts of the returned tuple are
            // passed unchanged to the confirm call.
            var result = invMoveService.GenerateByInvs(headMoveDTO, Invs, new InvKey { LOC = this.toLoc }, null);

            invMoveService.SetInvMoveInvs(Invs);

            invMoveService.CreateAndOneClickConfirm(result.Item1, result.Item2);
        }

        private void CheckInvExist()
        {
            if (!Invs.Any())
                throw new BusinessException("来源货位" + this.fromLoc + "库存不存在");
        }

        private void CheckOwnerIsSame()
        {
            if(this.Invs.GroupBy(x=>x.OWNER_ID).Count() > 1)
                throw new BusinessException("来源货位" + this.fromLoc + "库存货主不一致");
        }

        private void CheckQtyIsMatch()
        {
            // Example: rows with INV_QTY 5 and 3 give 8. Their AVAILABLE_QTY must also total 8,
            // and the allocated lpn_detail rows for their LPNs must total 8 as well.
            decimal invQty = this.Invs.Sum(x => x.INV_QTY);

            if (invQty != this.Invs.Sum(x => x.AVAILABLE_QTY))
                throw new BusinessException("来源货位" + this.fromLoc + "库存数量不等于可用数量");

            var lpnIds = this.Invs.Select(x => x.LPN_ID).Distinct().ToList();
            var lpnQty = repo.GetQueryableByQuery<lpn_detail>(x => lpnIds.Contains(x.TO_LPN_ID) && x.STATUS == LpnDetailStatus.Allocatedd.Ordinal()).Sum(x=>x.QTY);
            if (invQty != lpnQty)
                throw new BusinessException("来源货位" + this.fromLoc + "库存数量不等于箱码数量");
        }

        private void CheckHasIncompleteTask()
        {
            // Each of the three queries looks for unfinished work on the source location: pick
            // details before Picked, replenishments from it whose status is outside the two listed
            // codes, and stockup details before Stockup.
            var hasPickTask = repo.GetQueryableByQuery<shipping_pick_detail>(x => x.LOC == this.fromLoc && x.ORDER_STATUS_SC < OrderStatus.Picked).Any();

            var hasRepTask = repo.GetQueryableByQuery<replenishment>(x => x.FROM_LOC == this.fromLoc && !new List<string> { "40", "150" }.Contains(x.REPLENISHMENT_STATUS_SC)).Any();

            var hasStockupTask = repo.GetQueryableByQuery<shipping_stockup_detail>(x => x.LOC == this.fromLoc && x.STOCKUP_STATUS_SC < OrderStockupStatus.Stockup).Any();

            if (hasPickTask || hasRepTask || hasStockupTask)
                throw new BusinessException("来源货位" + this.fromLoc + "有任务占用，无法移动");
        }

        private void CheckToLocIsValid()
        {
            var invExist = repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(x => x.LOC == this.toLoc && x.INV_QTY > 0
            ).Any();
              
            // If the target location already holds stock, it is accepted without the status
            // check below; the active-flag and area checks still apply.
            var search = new SearchParameters();
            search.QueryModel.Items.Add(new ConditionItem() { Field = "LOC", Method = QueryMethod.EqualTo, Value = this.toLoc });
            if (!invExist)
                search.QueryModel.Items.Add(new ConditionItem() { Field = "STATUS", Method = QueryMethod.EqualTo, Value = LocationStatus.Available.Code() });
            search.QueryModel.Items.Add(new ConditionItem() { Field = "IS_ACTIVE", Method = QueryMethod.EqualTo, Value = "Y" });
            // Adds the area or location restriction for the current warehouse, so a location
            // outside that scope is not found and the check fails.
            CommonMethod.SearchAddAuthAreaOrLoc<location>(search, CommonMethod.GetWh(unity));
            if (!repo.GetQueryableByQuery<location>().Where(search.QueryModel).Any())
                throw new BusinessException("目标货位" + this.toLoc + "不可用，请检查货位状态和区域授权");
        }
    }
}
