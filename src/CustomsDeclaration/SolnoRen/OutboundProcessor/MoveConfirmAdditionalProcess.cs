/*
 * Confirms the inventory move linked to a shipping order after picking. Init stores the order id,
 * and Exceute looks up a move whose MOVE_UDF10 equals it and runs Init then Confirm on the move
 * service; the pick details passed in are not read.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.OutboundProcessor
{
    /// <summary>
    /// 找出拣货单关联定量调拨单并确认
    /// </summary>
    public class MoveConfirmAdditionalProcess : IDataProcessor<shipping_pick_detail>
    {
        private string _orderId;
        private CrudRepositoryBase _repo;
        private InvMoveServiceNew _invMoveService;
        public MoveConfirmAdditionalProcess(CrudRepositoryBase repo, InvMoveServiceNew invMoveService)
        {
            _repo = repo;
            _invMoveService = invMoveService;
        }

        public void Init(string orderId)
        {
            _orderId = orderId;
        }

        public void Exceute(List<shipping_pick_detail> data)
        {
            // Only the first matching move id is taken, and with none, nothing is confirmed.
            var moveId = _repo.GetQueryableByQuery<inv_move>(x => x.MOVE_UDF10 == _orderId, false).Select(x => x.MOVE_ID).FirstOrDefault();
            if (StringHelper.IsEmpty(moveId))
            {
                return;
            }
            _invMoveService.Init(moveId);
            _invMoveService.Confirm();
        }
    }
}
