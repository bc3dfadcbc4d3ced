/*
 * Hands a batch of move pick details to PutDownMoveProcessor. It first registers the batch's move
 * order in the shared cache so the processor can read that order. The processor then runs with the
 * order's external move id.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow;

namespace SCM.WMS7.Service.Common.Processor.InvMove.AdditionalProcess
{
    public class PieceLocMovePutDownAdditionalProcess : IDataProcessor<inv_move_pick_detail>
    {
        private PutDownMoveProcessor _processor;
        private inv_move _order;
        private CacheInvMoveRelatedData _relatedData;
        public PieceLocMovePutDownAdditionalProcess(CacheInvMoveRelatedData relatedData, PutDownMoveProcessor processor)
        {
            _relatedData = relatedData;
            _processor = processor;
        }

        public void Exceute(List<inv_move_pick_detail> data)
        {
            // The batch is taken to belong to one move, identified by its first detail. The list
            // must not be empty.
            _relatedData.Register(data.FirstOrDefault().MOVE_ID, null);
            _processor.SetInvMoveRelatedData(_relatedData);
            _processor.SetProcessData(data);
            // The registered order is read back from the cache so that its EXTERNAL_MOVE_ID can be
            // passed to the processor.
            _processor.Exceute(_relatedData.GetOrder().EXTERNAL_MOVE_ID);
        }
    }
}
