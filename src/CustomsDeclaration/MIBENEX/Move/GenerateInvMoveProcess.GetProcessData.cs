/*
 * Splits a requested stock move of one SKU into move detail lines, one for each source inventory
 * row, all aimed at the destination location. Init must be called first to supply the move
 * request. GetProcessData checks that both locations exist and are active, then checks that total
 * available quantity covers the move. It then walks the inventory rows, taking from each until the
 * requested quantity is used up. The inventory list is loaded once and cached, so the check and
 * the allocation see the same rows.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.MIBENEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.Move
{
    public class GenerateInvMoveProcess : IGenerateInvMoveProcess, IAssignInv
    {
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;
        private CacheLocationData _locationInfo;
        private MoveDTO _moveDTO;
        public List<vinventory> Invs
        {
            get
            {
                if (_invs == null)
                {
                    // Keeps only source-location rows for the SKU with positive available
                    // quantity, then applies the request's dynamic query model, or an empty one
                    // when none is given. Because the result is cached, a later Init with another
                    // move reuses these rows.
                    _invs = _repo.GetQueryableByQuery<vinventory>(x => x.LOC == _moveDTO.FromLoc && x.SKU_ID == _moveDTO.SkuId && x.AVAILABLE_QTY > (decimal?)0).Where(_moveDTO.QueryModel ?? new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel(),"").AsNoTracking().ToList();

                }
                return _invs;
            }
        }
        private List<vinventory> _invs;
        public GenerateInvMoveProcess(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, CacheLocationData locationInfo)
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
            // The source is checked before the destination, so a bad source is reported first.
            CheckLocExists(new List<string> { _moveDTO.FromLoc, _moveDTO.ToLoc });
            CheckMoveQty();
            List<InvMoveDetailEditDTO> result = new List<InvMoveDetailEditDTO>();
            var remainMoveQty = _moveDTO.MoveQty;
            var invKey = new InvKeyDTO
            {
                LOC = _moveDTO.ToLoc
            };
            foreach (var inv in Invs)
            {
                // Example: moving 5 from rows with 3 and 4 available yields lines of 3 and 2,
                // after which the remainder is 0 and the loop stops.
                if (remainMoveQty == 0)
                {
                    break;
                }
                var moveQty = Math.Min(inv.AVAILABLE_QTY!.Value, remainMoveQty);
                result.Add(inv.BuildInvMoveDetailEditDto(invKey, moveQty));
                remainMoveQty = remainMoveQty - moveQty;
            }
            return result;
        }
        public void CheckLocExists(List<string> locIds)
        {
            foreach (var locId in locIds)
            {
                // Each id is registered with the cache before its location is read.
                _locationInfo.Register(locId);
                var locationInfo = _locationInfo.GetLocation();
                if (locationInfo == null)
                {
                    throw new BusinessException(C.R("货位" + locId + "不存在"));
                }
                else if (locationInfo.IS_ACTIVE != "Y")
                {
                    throw new BusinessException(C.R("货位" + locId + "未启用"));
                }
            }
        }
        private void CheckMoveQty()
        {
            // An empty list sums to 0, so any positive move quantity fails.
            decimal? availQty = Invs.Sum(x => x.AVAILABLE_QTY);
            decimal moveQty = _moveDTO.MoveQty;
            if (availQty < moveQty)
            {
                throw new BusinessException(C.R("货品" + _moveDTO.SkuId + "可用量小于移动量"));
            }
        }

        public List<vinventory> GetVinventories()
        {
            return Invs;
        }

    }
}
