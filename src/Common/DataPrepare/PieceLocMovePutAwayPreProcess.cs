/*
 * Prepares the put-away step of a piece-pick location optimization move. It loads the move and its
 * still-open lines for one SKU, then the optimization adjustment linked through the move's
 * external id. It checks both and points those lines at the given LPN and target location. Init
 * must run before Exceute, which loads, validates and updates in that order. The updated values
 * are written onto the line objects taken from the move cache.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExpandMethod;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.Enum;
using SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataModifyCache.Managers;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DataPrepare
{
    public partial class PieceLocMovePutAwayPreProcess : ICommandProcessor
    {
        CrudRepositoryBase repo;
        CacheInvMoveRelatedData relatedData;
        IWmsWorkContext unity;
        private string moveId;
        private string skuId;
        private string lpnId;
        private string toLoc;
        private inv_move order;
        private sku_piece_loc_optimize_adj adj;
        private List<inv_move_detail> details;
        private ISkuPieceLocOptimizeAdjService skuPieceLocOptimizeProcess;

        public PieceLocMovePutAwayPreProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.relatedData = unity.Resolve<CacheInvMoveRelatedData>();
            this.skuPieceLocOptimizeProcess = unity.Resolve<ISkuPieceLocOptimizeAdjService>();
        }

        public void Init(string moveId, string skuId, string lpnId, string toLoc)
        {
            this.moveId = moveId;
            this.skuId = skuId;
            this.lpnId = lpnId;
            this.toLoc = toLoc;
        }

        public void Exceute()
        {
            // GenerateData changes lines only after every check in Validation has passed.
            SetRelatedData();
            Validation();
            GenerateData();
        }

        public void SetRelatedData()
        {
            SetMoveInfo();
            SetPieceLocAdj();
        }

        /// <summary>
        /// Loads the move and its lines of the SKU that can still be allocated and confirmed.
        /// </summary>
        private void SetMoveInfo()
        {
            relatedData.Register(moveId);
            order = relatedData.GetOrder();
            var statuses = new int[] { InvMoveStatus.New, InvMoveStatus.PartAllocated, InvMoveStatus.PartConfirmed };
            // Lines of other SKUs or in other statuses are dropped here, so an empty result later
            // fails CheckHasInvMoveDetail.
            details = relatedData.GetDetails().Where(a => a.SKU_ID == skuId && statuses.Contains(a.MOVE_STATUS_SC)).ToList();
        }

        private void SetPieceLocAdj()
        {
            // A missing move passes a null id here; because CheckHasInvMove runs first, that case
            // reports the move error and not the adjustment one.
            adj = skuPieceLocOptimizeProcess.Get(order?.EXTERNAL_MOVE_ID);

        }

        private void Validation()
        {
            // Order matters: the later checks read order and details without null checks of their
            // own.
            CheckHasInvMove();
            CheckInvMoveType();
            CheckInvMoveStatus();
            CheckHasInvMoveDetail();
            CheckHasPieceLocAdj();
        }

        private void GenerateData()
        {
            details.ForEach(a =>
            {
                a.LPN_ID = lpnId;
                
                a.TO_LOC = toLoc;
                // Every remaining line gets the same LPN and target location, and its target LPN
                // becomes the literal "N/A".
                a.TO_LPN_ID = "N/A";
            });
        }

        private void CheckHasInvMove()
        {
            if (order == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("{0}未查到移动单信息,请检查").FormatTo(moveId));
            }
        }

        private void CheckInvMoveType()
        {
            if (order.MOVE_TYPE_SC != AdjMoveType.PiecePickLocOptimizePutaway.Code())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("{0}移动单类型不是零拣位上架移动").FormatTo(moveId));
            }
        }

        private void CheckInvMoveStatus()
        {
            // These are the same three statuses used to filter lines in SetMoveInfo; a move in any
            // other status stops here.
            if (!new int[] { InvMoveStatus.New, InvMoveStatus.PartAllocated, InvMoveStatus.PartConfirmed }.Contains(order.MOVE_STATUS_SC))
            {
                throw new BusinessException(C.R("{0}移动单状态不是开放，部分分配，部分移动，请检查").FormatTo(moveId));
            }
        }

        private void CheckHasInvMoveDetail()
        {
            // details holds only open lines for skuId, so this also fails when that SKU is not on
            // the move.
            if (!details.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("{0}未查到可分配确认的移动明细信息,请检查").FormatTo(moveId));
            }
        }

        private void CheckHasPieceLocAdj()
        {
            if (adj == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("零拣位优化调整单:{0}未查询到信息，请检查").FormatTo(order.EXTERNAL_MOVE_ID));
            }
        }
    }
}
