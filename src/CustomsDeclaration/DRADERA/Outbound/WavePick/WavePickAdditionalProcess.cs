using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Security;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.DRADERA;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration.DRADERA.Outbound.WavePick
{
    public partial class WavePickAdditionalProcess
    {
        private decimal _cancelAllocatedQty = 0;
        private List<ShippingPickInfo> _processData;
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public WavePickAdditionalProcess(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this._unity = unity;
            this._repo = repo;
            this._unitOfWorkWrap = unitOfWorkWrap;
        }
        private InvMoveServiceNew _invMoveService;
        private IWaveRelatedData _waveRelatedData;
        private wave Wave => _waveRelatedData.GetOrder();
        private CacheShippingOrderRelatedData _shippingRelatedData;
        List<shipping_pick_detail> _cancelPicks;
        private NextNumGenService _nextNumberGenService;
        private List<vinventory> _sInvData;
        private string _pcnloc;
        private string PcnLoc
        {
            get
            {
                // Loads the location once per instance and keeps the first PCN location found. All
                // moved stock goes to this one location.
                if (_pcnloc.IsNullOrEmpty())
                {
                    _pcnloc = GetPcnLoc().First();
                }

                return _pcnloc;
            }
        }
        private List<InvMoveDetailEditDTO> _invMoveDetails;

        public void InitData(List<ShippingPickInfo> pickInfos)
        {
            _processData = pickInfos;
        }

        public void SetWaveRelatedData(IWaveRelatedData waveRelatedData)
        {
            _waveRelatedData = waveRelatedData;
        }

#if CANNOT_COMPILE // never called (the class is used nowhere); LoadInvData is written nowhere in the tree
        public void Exceute()
        {
            // With no pre-pick stock there is nothing to move and no move document is made.
            LoadInvData();
            if (!_sInvData.Any())
            {
                return;
            }
            //获取拣货前库存数据
            BuildInvMoveDetailInfo();
            //拣货前库存数据移到PCN区货位
            CreateMoveOneKeyConfirm();
        }
#endif

#if CANNOT_COMPILE // called only by the uncalled Exceute above; InvMoveServiceNew.CreateAndOneClickProcess is not accessible from here
        private void CreateMoveOneKeyConfirm( )
        {
            // Auto commit is off, so the move is committed together with the caller's unit of
            // work.
            _invMoveService.SetAutoCommit(false);
            _invMoveService.SetInvMoveInvs(_sInvData);
            _invMoveService.SetOptions(new InvMoveOptions { IsIgnoreMoveStatus = true });
            // The wave id acts as the external move id, so every run for the same wave adds its
            // details to one move document.
            var invMove = _repo.Get<inv_move>(x => x.EXTERNAL_MOVE_ID == Wave.WAVE_ID);
            if (invMove == null)
            {
                _invMoveService.CreateAndOneClickProcess(BuildInvMoveInfo(), _invMoveDetails, InvMoveStatus.Confirmed);
            }
            else
            {
                _invMoveService.CreateDetailAndOneClickProcess(invMove.MOVE_ID, _invMoveDetails, InvMoveStatus.Confirmed);
            }
        }
#endif

        private void BuildInvMoveDetailInfo()
        {
            _invMoveDetails = new List<InvMoveDetailEditDTO>();

            foreach (var item in _sInvData)
            {
                var invMoveDetail = new InvMoveDetailEditDTO();
                invMoveDetail.Extend(item);
                // Moves the whole available quantity and keeps the same case and LPN ids at the
                // target.
                invMoveDetail.MOVE_QTY = item.AVAILABLE_QTY;
                invMoveDetail.TO_CASE_ID = item.CASE_ID;
                invMoveDetail.TO_LPN_ID = item.LPN_ID;
                invMoveDetail.TO_LOC = PcnLoc;
                // Stock that already sits in the PCN location is skipped, since a move to the same
                // location would do nothing.
                if (invMoveDetail.LOC == invMoveDetail.TO_LOC)
                {
                    continue;
                }

                _invMoveDetails.Add(invMoveDetail);
            }
        }

        private InvMoveEditDTO BuildInvMoveInfo()
        {
            return new InvMoveEditDTO
            {
                OWNER_ID = Wave.OWNER_ID,
                MOVE_STATUS_SC = InvMoveStatus.Confirmed,
                MOVE_MODE_SC = "RFMove",
                MOVE_TYPE_SC = "TsLocMove",
                MOVE_REASON_SC = "TsWarehouseControl",
                SKU_OWNER_ID = Wave.OWNER_ID,
                EXTERNAL_MOVE_ID = Wave.WAVE_ID
            };
        }

        /// <summary>
        /// 获取PCN类型的储区的所有货位
        /// </summary>
        private List<string> GetPcnLoc()
        {
            // Zones are marked as PCN through Z_UDF1. Distinct removes duplicate location codes.
            List<string> data = _repo.SqlQuery<location>(@"SELECT location.LOC FROM location 
JOIN zone ON location.ZONE_ID = zone.ZONE_ID
WHERE zone.Z_UDF1 = 'PCN'").Select(s => s.LOC).Distinct().ToList();
            // Throws when no PCN location exists, which stops the move before any detail is sent.
            if (data == null || !data.Any())
            {
                throw new BusinessException(C.R("未查找到符合条件的PCN储区货位"));
            }

            return data;
        }
    }
}
