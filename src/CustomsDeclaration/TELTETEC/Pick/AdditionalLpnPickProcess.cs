/*
 * Copies operator details from LPN pick requests onto shipping pick detail rows. Init stores the
 * requests. For each pick row, Exceute finds the request with the same PICK_ID and sets PICKED_BY
 * and OPERATION_DEVICE_TYPE from it.
 */
using Quantum.FrameWorkCore.Logger;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Pick
{
    public class AdditionalLpnPickProcess : IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
        public List<LpnPickDTO> _datas;

        public Dictionary<shipping_pick_detail, decimal> Data { get; set; }

        public void Init(List<LpnPickDTO> _datas)
        {
            this._datas = _datas;
        }

        public void Exceute(List<shipping_pick_detail> data)
        {

            foreach (var pick in data)
            {
                // Rows are matched on PICK_ID alone. If several requests share a PICK_ID, the
                // first one in the list is used.
                var item = _datas.FirstOrDefault(x => x.PICK_ID == pick.PICK_ID);

                pick.PICKED_BY = item.PICKED_BY;
                pick.OPERATION_DEVICE_TYPE = item.OPERATION_DEVICE_TYPE;
            }
        }

        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {

        }
    }
}
