/*
 * Walks the replenishment's pick details in list order against its move pick details. Each move
 * pick's MOVE_QTY is consumed in turn, and a pick is split whenever the current move pick cannot
 * cover its whole allocation. Each pick then takes lot, key lot, destination location and
 * destination LPN from the move pick covering it. Split-off picks get a generated PICK_ID and are
 * queued for insert. Data lists every processed pick, original and split, with the pick it came
 * from. Init must precede Exceute, and the picks list passed in is changed in place.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.ConfirmReplenishmentAdditionalProcess
{
    /// <summary>
    /// 当拣货的申请量 小于 移动分配量时，对原来的拣货明细进行拆分
    /// </summary>
    public class RebuildPickDetailProcess : ICommandProcessor
    {
        /// <summary>
        /// OrgPick stays null for a pick that was not produced by a split.
        /// </summary>
        public class PickDetailInfo
        {
            /// <summary>
            /// 拣货明细
            /// </summary>
            public shipping_pick_detail Pick { get; set; }
            /// <summary>
            /// 当前拣货明细拆分之前的拣货明细
            /// </summary>
            public shipping_pick_detail OrgPick { get; set; } 
        }



        private replenishment rep;
        private List<inv_move_pick_detail> invMovePicks;
        private List<shipping_pick_detail> picks;
        private List<PickDetailInfo> data;

        private NextNumGenService nextNumberGenService;
        private WHConfigQueryDTO wh;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        public List<PickDetailInfo> Data => data;

        public RebuildPickDetailProcess(NextNumGenService nextNumberGenService, WHConfigQueryDTO wh, UnitOfWorkWrap<scmwmsContext> unitOfWork)
        {
            this.nextNumberGenService = nextNumberGenService;
            this.wh = wh;
            this.unitOfWork = unitOfWork;
        }


        public void Init(replenishment rep, List<inv_move_pick_detail> invMovePicks, List<shipping_pick_detail> picks)
        {
            this.rep = rep;
            this.invMovePicks = invMovePicks;
            this.picks = picks;
        }

        public void Exceute()
        {
            // All three checks throw a BusinessException before any pick is changed.
            CheckRepMatch();
            CheckHasMovePicks();
            CheckRepMoveMatch();

            MatchInvMovePicks();
        }


        private void CheckRepMatch()
        {
            if (picks.Any(n => n.REPLENISHMENT_ID != rep.REPLENISHMENT_ID))
            {
                throw new BusinessException(string.Format(C.R("拣货明细和补货任务Id不匹配")));
            }
        }

        private void CheckHasMovePicks()
        {
            if (invMovePicks.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("移动单[{0}]分配明细为空"), rep.MOVE_ID));
            }
        }

        private void CheckRepMoveMatch()
        {
            if (invMovePicks.Any(n => n.MOVE_ID != rep.MOVE_ID))
            {
                throw new BusinessException(string.Format(C.R("移动分配明细和补货任务移动单号不匹配")));
            }
        }



        private void MatchInvMovePicks()
        {
            // Maps each split-off pick to the pick it was cut from, so GetOrgPick can walk back to
            // the first one.
            var splitPicks = new Dictionary<shipping_pick_detail, shipping_pick_detail>();
            data = new List<PickDetailInfo>();


            int invMovePickIndex = 0;

            // Remaining quantity per move pick, keyed by the object; a null MOVE_QTY starts at 0.
            var invMovePicMoveQty = invMovePicks.ToDictionary(n => n, n => n.MOVE_QTY.GetValueOrDefault());
            // picks.Count is read each pass, so a pick inserted at i+1 is handled next. Example:
            // pick P=10, move picks M1=4 and M2=6. P takes 4 from M1 and is split, leaving P'=6
            // inserted. M1 reaches 0, so the index moves on. P' then takes all 6 from M2. Data
            // becomes (P, null) and (P', P).
            for (int i = 0; i < picks.Count; i++)
            {
                // Picks left with every move pick used up means the move quantity is short.
                if (invMovePickIndex == invMovePicks.Count)
                {
                    throw new BusinessException(string.Format(C.R("移动单[{0}]数量不足"), invMovePicks.First().MOVE_ID));
                }

                //获取当前用于分配的移动明细
                var currentInvMovePick = invMovePicks[invMovePickIndex];

                //该移动明细所有的数量
                var invMovePickMoveQty = invMovePicMoveQty[currentInvMovePick];


                //当前拣货明细
                var currentPick = picks[i];

                //本次分配数量
                decimal allocateQty = Math.Min(currentPick.ALLOCATED_QTY.GetValueOrDefault(), invMovePickMoveQty);

                // Added before any split, so Data follows the final pick order; a split-off pick
                // gets its own entry on its turn.
                data.Add(new PickDetailInfo { Pick = currentPick,OrgPick = GetOrgPick(currentPick,splitPicks)});

                //要分拆拣货明细
                if (currentPick.ALLOCATED_QTY.GetValueOrDefault() > allocateQty)
                {
                    var newPick = SplitPick(currentPick, allocateQty);
                    

                    splitPicks.Add(newPick, currentPick);
                    //将新的插入到下一个位置
                    picks.Insert(i+1, newPick);
                   
                }
                ReSetInvInfo(currentPick,currentInvMovePick);

                //计算剩余数量
                invMovePickMoveQty = invMovePickMoveQty - allocateQty;
                invMovePicMoveQty[currentInvMovePick] = invMovePickMoveQty;
                
                // The index advances only when a move pick is fully used; a partly used one also
                // serves the next pick.
                if (invMovePickMoveQty == 0)
                {
                    invMovePickIndex=invMovePickIndex+1;
                }
            }
        }

        /// <summary>
        /// The pick is pointed at the move's destination, TO_LOC and TO_LPN_ID, not its source.
        /// </summary>
        private static void ReSetInvInfo(shipping_pick_detail pick, inv_move_pick_detail invMovePick)
        {
            pick.LOT = invMovePick.LOT;
            pick.KEY_LOT = invMovePick.KEY_LOT;

            pick.LOC = invMovePick.TO_LOC;
            pick.LPN_ID = invMovePick.TO_LPN_ID;
        }

        /// <summary>
        /// The new number comes from the generator under the SHIPPING_PICK_DETAIL key. Example: 10
        /// split at 4 leaves the original with 4 and the copy with 6.
        /// </summary>
        private shipping_pick_detail SplitPick(shipping_pick_detail pick, decimal allocatedQty)
        {
            var newPick = AutoMapperTool.Map<shipping_pick_detail, shipping_pick_detail>(pick);
            newPick.PICK_ID = nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", wh);

            pick.ALLOCATED_QTY = allocatedQty;
            newPick.ALLOCATED_QTY = newPick.ALLOCATED_QTY - pick.ALLOCATED_QTY;

            unitOfWork.Insert(newPick);

            return newPick;
        }

        /// <summary>
        /// 如果是拆分下来的，返回拆分之前的拣货明细
        /// </summary>
        /// <param name="splitPicks"></param>
        /// <param name="pick"></param>
        /// <returns></returns>
        private shipping_pick_detail GetOrgPick(shipping_pick_detail pick, Dictionary<shipping_pick_detail, shipping_pick_detail> splitPicks)
        {
            // Follows split links to the first pick, so P'' cut from P', which was cut from P,
            // reports P. The result is null for a pick never split off.
            shipping_pick_detail currentPick = pick; 

            while(splitPicks.ContainsKey(currentPick))
            {
                currentPick = splitPicks[currentPick];
            }

            return currentPick == pick ? null : currentPick;
        }
    }
}
