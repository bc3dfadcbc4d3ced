/*
 * Turns a request to move a SKU quantity from one location to another into move detail DTOs, one
 * per inventory record drawn on. Init stores the request and must run before GetProcessData.
 * GetProcessData first checks that both locations exist and are active, then checks that the
 * available quantity in Invs covers the move. It then walks Invs in order, taking from each record
 * until the move quantity is used up.
 */
using SCM.WMS7.DTO.CustomsDeclaration.MIBENEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Locater;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.Move
{
    public partial class GenerateInvMoveProcess : IGenerateInvMoveProcess, IAssignInv
    {
        private CrudRepositoryBase _repo;
        private CacheLocationData _locationInfo;
        private MoveDTO _moveDTO;
        private List<vinventory> _invs;

        public GenerateInvMoveProcess(CrudRepositoryBase repo, CacheLocationData locationInfo)
        {
            _repo = repo;
            _locationInfo = locationInfo;
        }
        public void Init(MoveDTO moveDTO)
        {
            _moveDTO = moveDTO;
        }
        public List<InvMoveDetailEditDTO> GetProcessData()
        {
            // Both source and target location must pass, so a move to an unknown or inactive
            // location fails before any detail is built.
            CheckLocExists(new List<string>{_moveDTO.FromLoc,_moveDTO.ToLoc});
            CheckMoveQty();

            var result = new List<InvMoveDetailEditDTO>();
            var moveQty = _moveDTO.MoveQty;
            // Only LOC is set, so every detail gets the target location as its destination key.
            var key = new InvKeyDTO { LOC = _moveDTO.ToLoc };
            foreach (var model in Invs)
            {
                if (moveQty == decimal.Zero)
                    break;
                // Each record gives at most its available quantity: moving 10 from records with 6
                // and 8 available yields details of 6 and 4. A null AVAILABLE_QTY throws here.
                var invMoveQuantity = Math.Min(model.AVAILABLE_QTY.Value, moveQty);
                result.Add(model.BuildInvMoveDetailEditDto(key, invMoveQuantity));
                moveQty -= invMoveQuantity;
            }
            return result;
        }

        public void CheckLocExists(List<string> locIds)
        {
            foreach (var locId in locIds)
            {
                // The shared location cache is re-registered per id, and GetLocation then returns
                // that one location.
                _locationInfo.Register(locId);
                var fromLoc = _locationInfo.GetLocation();
                if (fromLoc == null)
                    throw new BusinessException(C.R($"货位{locId}不存在"));
                if (fromLoc.IS_ACTIVE != "Y")
                    throw new BusinessException(C.R($"货位{locId}未启用"));
            }
        }

        private void CheckMoveQty()
        {
            // Summing nullable decimals skips nulls, so records without an available quantity
            // count as zero.
            var invAvailQty = Invs.Select(x => x.AVAILABLE_QTY).Sum();
            var moveQty = _moveDTO.MoveQty;
            if (invAvailQty < moveQty)
                throw new BusinessException(C.R($"货品{_moveDTO.SkuId}可用量小于移动量"));
        }

        public List<vinventory> GetVinventories()
        {
            return Invs;
        }
    }
}
