/*
 * Applies requested pallet moves to inventory-move pick detail rows and relocates the pallets.
 * Init stores the requests, and the optional SetInvs supplies inventory rows and turns on size
 * updates. Exceute matches each pick row to the request with the same LPN_ID and copies the
 * physical from and to positions and the device type onto the row. It then moves the pallet by
 * running the shared LpnProcessor through Init, SetlpnPosition and UpdateLpnPosition.
 */
using Quantum.FrameWorkCore.Logger;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Inventory;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.InvMove
{
    public class AdditionalLpnMoveProcess : IDataProcessor<inv_move_pick_detail>
    {
        LpnProcessor _lpnProcessor;
        List<LpnMoveDTO> _datas;
        List<vinventory> _invs;

        public AdditionalLpnMoveProcess(LpnProcessor lpnProcessor)
        {
            _lpnProcessor = lpnProcessor;
        }

        public void Init(List<LpnMoveDTO> datas)
        {
            _datas = datas;
        }

        /// <summary>
        /// Only SetInvs sets this flag. While it is false, Exceute skips the size update, so _invs
        /// can stay unset.
        /// </summary>
        private bool _isUpdateSize { get; set; }
        public void SetInvs(List<vinventory> invs)
        {
            _isUpdateSize = true;
            _invs = invs;
        }

        public void Exceute(List<inv_move_pick_detail> data)
        {
            foreach (var pick in data)
            {
                var item = _datas.FirstOrDefault(x => x.LPN_ID == pick.LPN_ID);

                pick.PHYSICS_ACTUAL_LOC = item.FROM_POSITION.POSITION;
                pick.PHYSICS_ACTUAL_TO_LOC = item.TO_POSITION.POSITION;
                pick.OPERATION_DEVICE_TYPE = item.OPERATION_DEVICE_TYPE;

                // The single LpnProcessor is re-initialised for each pallet, so these three calls
                // must stay in this order inside the loop.
                _lpnProcessor.Init(item.LPN_ID);
                _lpnProcessor.SetlpnPosition(item.TO_POSITION);
                _lpnProcessor.UpdateLpnPosition();

                if (_isUpdateSize)
                {
                    _lpnProcessor.UpdateLpnSize(_invs.FirstOrDefault(x => x.LPN_ID == pick.LPN_ID));
                }

            }
        }
    }
}
