/*
 * Records ERP label rows for an LPN-based receipt and updates each LPN's size from its label. Init
 * supplies the labels, and Exceute works only from them, not from the history list it is given.
 */
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Inventory;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Receipt.AdditionProcessor
{
    /// <summary>
	/// 通过Lpn收货
	/// </summary>
    public class AdditionalLpnReceivingProcess : IDataProcessor<receipt_detail_history>
    {
        public LpnProcessor _lpnProcessor;
        public ErpLabelProcessor _erpLabelProcessor;
        protected List<ErpLabelDTO> _datas;

        public void Init(List<ErpLabelDTO> datas)
        {
            _datas = datas;
        }

        public AdditionalLpnReceivingProcess(LpnProcessor lpnProcessor, ErpLabelProcessor erpLabelProcessor)
        {
            _lpnProcessor = lpnProcessor;
            _erpLabelProcessor = erpLabelProcessor;
        }

        public void Exceute(List<receipt_detail_history> data)
        {
            // All labels are created in one call before the loop, so every size update runs after
            // all label rows exist.
            _erpLabelProcessor.Create(_datas);

            foreach (var item in _datas)
            {
                // The shared LpnProcessor is re-initialised for each label before its label is set
                // and its size is updated.
                _lpnProcessor.Init(item.LPN_ID);
                _lpnProcessor.SetErpLabel(item);
                _lpnProcessor.UpdateLpnSize();
            }
        }
    }
}
