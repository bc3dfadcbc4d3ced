/*
 * Builds move detail edit rows for a list of pallets. It first rejects any pallet that already has
 * detail lines on the move, then converts the pallets' available stock into edit DTOs, shaped by
 * the InvKeyDTO given in Init. Init must run before GetProcessData.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.TT;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Service.CustomsDeclaration.Dalvavex.InvMove;
using System;
using System.Linq;

namespace  SCM.WMS7.Service.CustomsDeclaration.Dalvavex.InvMove
{
    /// <summary>
    /// 吊单生成
    /// </summary>
    public partial class GenerateLpnMoveDetailProcess : IGenerateInvMoveProcess
    {
        private CrudRepositoryBase _repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public GenerateLpnMoveDetailProcess(CrudRepositoryBase repo)
        {
            this._repo = repo;
        }

        private string _moveId;


        private List<string> _lpnIds;

        private string _toLoc;

        private InvKeyDTO _invKey;       

        public void Init(string moveId, List<string> lpnIds, InvKeyDTO invKey)
        {
            _moveId = moveId;            
            _lpnIds = lpnIds;
            _invKey = invKey;
        }

        #region 逻辑

        public List<DTO.Edit.InvMoveDetailEditDTO> GetProcessData()
        {
            // The check runs before any stock is read. A pallet that is already on the move
            // therefore stops the whole call, and no rows are built.
            CheckLpn();
            return GetInvs().BuildInvMoveDetailEditDto(_invKey);
        }

        private void CheckLpn()
        {
            // Only the ids of this move's detail lines that fall in the requested pallet list are
            // fetched. Any hit at all means that at least one of the pallets is already on the
            // move.
            var lpns = _repo.GetQueryableByQuery<inv_move_detail>(x => x.MOVE_ID == _moveId && _lpnIds.Contains(x.LPN_ID)).Select(x=>x.LPN_ID).ToList();
            if (!lpns.IsEmpty())
            {
                throw new BusinessException("托盘号【" + lpns.Plain(100) + "】已存在明细");
            }
        }

        #endregion

        /// <summary>
        /// The stock of the pallets that can still be moved (available quantity above zero).
        /// </summary>
        private List<vinventory> GetInvs()
        {
            // Pallets without positive available stock give no rows. If no pallet qualifies, an
            // empty list is passed on to the DTO builder.
            return _repo.GetQueryableByQuery<vinventory>(x => _lpnIds.Contains(x.LPN_ID) && x.AVAILABLE_QTY > 0).ToList();
        }
    }
}
