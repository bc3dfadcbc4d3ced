/*
 * Resolves the requested move lines into pick details paired with their move quantities. It fills
 * the shared cache with the moves named in the request, filtered to status New, together with
 * their pick details. It then checks that all loaded moves share one non-empty external move id.
 * Finally it keeps only the pick details whose MOVE_ID and LINE_ID pairs were requested. Init must
 * supply the line ids before GetProcessData is called.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.GenerateInvMovePickProcess;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Dynamic.Core;
using Quantum.FrameWorkCore.EFEx;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Extensions;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Common.Processor.InvMove.GenerateData
{
    public class PieceLocMovePutDownGenerateDataProcess: IGeneratePickProcess
    { 
        private CacheInvMoveRelatedData _relatedData;
        private List<OrderDetailIdInfo> _OrderDetailIdInfos;
        public PieceLocMovePutDownGenerateDataProcess(CacheInvMoveRelatedData relatedData)
        {
            _relatedData = relatedData;
        }

        public void Init(List<OrderDetailIdInfo> OrderDetailIdInfos)
        {
            _OrderDetailIdInfos = OrderDetailIdInfos;
        }

        private void PreLoad()
        {
            // Several lines of the same move add that move id only once.
            List<string> moveIds = _OrderDetailIdInfos.Select(x => x.ORDER_ID).Distinct().ToList();

            // Loads moves and their pick details into the cache. The predicate limits the load to
            // MOVE_STATUS_SC equal to InvMoveStatus.New.
            _relatedData.Fill(moveIds, new List<inv_move>(),
                 null,
                new List<inv_move_pick_detail>(), 
                x => x.MOVE_STATUS_SC == InvMoveStatus.New,
                null);
        }

        public Dictionary<inv_move_pick_detail, decimal> GetProcessData()
        {
            PreLoad();
            // Runs against the orders just cached, so any move left out by the status filter is
            // not checked.
            CheckMoveOrderIsHaveSameExternalMoveId();
            // Matches on the pair of MOVE_ID and LINE_ID, so a line number is only accepted
            // together with its own move.
            var pickDetails = _relatedData.GetAllPickDetails().AsQueryable().Where(
                _OrderDetailIdInfos.BuildOrderIdInfoQueryModel("MOVE_ID","LINE_ID")).ToList();
            // Throws with the NO_CAN_MOVE_DETAIL tip when no pick detail matches.
            pickDetails.CheckListExists(Tips.NO_CAN_MOVE_DETAIL);

            // Keys are the cached detail objects themselves. A null MOVE_QTY becomes 0.
            return pickDetails.ToDictionary(x => x, x => x.MOVE_QTY.GetValueOrDefault());

        }

        /// <summary>
        /// 检查移动单是不是都有相同的外部移动调整单,
        /// 如果没有        则抛异常
        /// 如果相同        则不做处理
        /// </summary>
        private void CheckMoveOrderIsHaveSameExternalMoveId()
        {
            var orders = _relatedData.GetAllOrders();
            if (orders.Any(x => string.IsNullOrEmpty(x.EXTERNAL_MOVE_ID)))
            {
                throw new BusinessException(C.R("外部单号不能为空"));
            }

            // For example, external ids "A" and "A" pass this check, while "A" and "B" throw.
            if (orders.Select(x => x.EXTERNAL_MOVE_ID).Distinct().Count() > 1)
            {
               throw new BusinessException(C.R("移动明细对应多个调整单"));
            }
        }
    }
}
