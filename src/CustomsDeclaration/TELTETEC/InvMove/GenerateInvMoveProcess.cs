/*
 * Validates a batch of pallet move requests and builds the inventory-move detail rows for them.
 * Init must run first. It loads the requested pallets and their stock rows with available quantity
 * above zero. It then checks each request, requires at least one stock row, and confirms that each
 * destination position exists at its location. Any failed check throws a BusinessException, which
 * stops the whole batch. GetProcessData turns the loaded stock into edit DTOs and stamps each one
 * with the positions and destination location of the request that shares its LPN_ID.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Logger;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Inventory;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.InventoryProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.InvMove
{
    public partial class GenerateInvMoveProcess : IGenerateInvMoveProcess
    {
        private CrudRepositoryBase _repo;
        private LocProcessor _locProcessor;
        LpnPositionValidation _lpnPositionValidation;

        List<LpnMoveDTO> _datas;
        /// <summary>
        /// PreloadData fills these during Init. CheckData, CheckInv and GetProcessData read them
        /// afterwards.
        /// </summary>
        List<vinventory> Invs;
        List<lpn> Lpns;

        public GenerateInvMoveProcess(CrudRepositoryBase repo, LocProcessor locProcessor, LpnPositionValidation lpnPositionValidation)
        {
            _repo = repo;
            _locProcessor = locProcessor;
            _lpnPositionValidation = lpnPositionValidation;
        }

        public void Init(List<LpnMoveDTO> datas)
        {
            _datas = datas;

            // Loading comes first because CheckData looks up each pallet in Lpns and CheckInv
            // tests Invs.
            PreloadData();
            CheckData();
            CheckInv();
            CheckToPosition();
        }

        private void CheckData()
        {
            foreach (var data in _datas)
            {
                if (data.LPN_ID.IsNullOrEmpty())
                {
                    throw new BusinessException(C.R("LPN_ID不能为空"));
                }

                if (string.IsNullOrEmpty(data.FROM_POSITION?.LOC))
                {
                    throw new BusinessException(C.R("LPN_ID【" + data.LPN_ID + "】对应的起始货位不能为空"));
                }

                if (string.IsNullOrEmpty(data.TO_POSITION?.LOC))
                {
                    throw new BusinessException(C.R("LPN_ID【" + data.LPN_ID + "】对应的目的位不能为空"));
                }

                _lpnPositionValidation.CheckPositionIsEmpty(data.LPN_ID, data.FROM_POSITION, "移动起始");
                // A move is rejected as pointless only when both LOC and POSITION match. Moving
                // within location A1 from position 1 to position 2 passes this check.
                if (data.FROM_POSITION.LOC == data.TO_POSITION.LOC && data.FROM_POSITION.POSITION == data.TO_POSITION.POSITION)
                {
                    throw new BusinessException(C.R("LPN_ID【" + data.LPN_ID + "】来源货位信息与至货位信息一致,无需转移"));
                }
                _lpnPositionValidation.CheckPositionIsEmpty(data.LPN_ID, data.TO_POSITION, "移动目的");

                var lpn = Lpns.FirstOrDefault(x => x.LPN_ID == data.LPN_ID);
                // The source position is compared with the pallet's recorded PALLET_POSITION only
                // when the request gives one. An empty POSITION skips this comparison.
                if (data.FROM_POSITION.POSITION.IsNotNullOrEmpty() && data.FROM_POSITION.POSITION != lpn.PALLET_POSITION)
                {
                    throw new BusinessException(C.R("LPN_ID【" + data.LPN_ID + "】来源货位角层【" + data.FROM_POSITION.POSITION + "】与实际库存对应的真实货位角层【" + lpn.PALLET_POSITION + "】不一致"));
                }
            }
        }
        public List<InvMoveDetailEditDTO> GetProcessData()
        {
            var details = Invs.BuildInvMoveDetailEditDto();

            foreach (var detail in details)
            {
                // Each detail built from stock is matched back to its request through LPN_ID.
                var item = _datas.FirstOrDefault(x => x.LPN_ID == detail.LPN_ID);

                detail.PHYSICS_ACTUAL_LOC = item.FROM_POSITION.POSITION;
                detail.PHYSICS_ACTUAL_TO_LOC = item.TO_POSITION.POSITION;
                detail.TO_LOC = item.TO_POSITION.LOC;
            }

            return details;
        }

        private void CheckInv()
        {
            if (Invs.IsEmpty())
            {
                throw new BusinessException(C.R("未查询到符合条件的库存"));
            }
        }

        private void CheckToPosition()
        {
            // Requests are grouped by destination location, so each location's existence check
            // receives all the positions requested for it in one call.
            foreach (var loc in _datas.GroupBy(x => x.TO_POSITION.LOC))
            {
                _locProcessor.CheckLocPositionIsExists(loc.Key, loc.Select(x => x.TO_POSITION).ToList());
            }
        }

        /// <summary>
        /// Reads the pallets of the request and their movable stock (available quantity above zero).
        /// </summary>
        private void PreloadData()
        {
            // Empty LPN_IDs are dropped and duplicates are merged before querying. CheckData
            // rejects the empty ones afterwards.
            var lpnIds = _datas.Select(x => x.LPN_ID).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            Lpns = _repo.GetQueryableByQuery<lpn>(x => lpnIds.Contains(x.LPN_ID)).ToList();
            Invs = _repo.GetQueryableByQuery<vinventory>(x => lpnIds.Contains(x.LPN_ID) && x.AVAILABLE_QTY > 0).ToList();
        }
    }
}
