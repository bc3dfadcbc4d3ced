/*
 * Validates each confirmation row of a transfer before the confirm step and writes the row's
 * target lot attributes through the transfer service. A row is rejected when its target attributes
 * are all empty, when it has no matching detail, when that detail has no pick details, or when the
 * pick quantities differ from the confirmed quantity. Init must be called before Exceute. The
 * first failing row stops the loop, and earlier rows may already have been updated by then.
 */
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.DataDictionary;
using System.Collections.Generic;
using System.Reflection;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.CustomsDeclaration.ZALMEVO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using System.Linq;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.DTO.Other;
namespace SCM.WMS7.Service.Common.Processor.InvTransfer
{
    public class DefaultConfirmPreProcess : IConfirmPreProcess
    {
        private InvTransferServiceNew _invTransferService;
        private string _transferId;
        private List<InvTransferConfirmDTO> _datas;
        public DefaultConfirmPreProcess(InvTransferServiceNew invTransferService)
        {
            _invTransferService = invTransferService;
        }
        public void Init(string transferId, List<InvTransferConfirmDTO> datas)
        {
            _transferId = transferId;
            _datas = datas;
        }

        public void Exceute(Dictionary<inv_transfer_detail, List<inv_transfer_pick_detail>> processDatas)
        {
            // The service is bound to this transfer before any detail is updated.
            _invTransferService.Init(_transferId);
            foreach (var data in _datas)
            {
                if (CheckToLotAttrIsEmpty(data.TRANSFER_TO_LOT_ATTRIBUTE))
                {
                    throw new BusinessException(C.R(string.Format("转移单[{0}]行号[{1}]转移的至属性值均为空", _transferId, data.LINE_ID)));
                }
                // When no entry matches, FirstOrDefault returns a default pair whose Key is null,
                // and the next check catches that.
                var m = processDatas.FirstOrDefault(x => x.Key.TRANSFER_ID == _transferId && x.Key.LINE_ID == data.LINE_ID);
                if (m.Key == null)
                {
                    throw new BusinessException(C.R(string.Format("转移单[{0}]行号[{1}]没有匹配到转移明细", _transferId, data.LINE_ID)));
                }
                if (m.Value.IsEmpty())
                {
                    throw new BusinessException(C.R(string.Format("转移单[{0}]行号[{1}]未匹配到对应的转移分配明细", _transferId, data.LINE_ID)));
                }
                // For example, picks of 4 and 6 sum to 10, so a confirmation of 10 passes and 9
                // throws.
                var qty = m.Value.Sum(x => x.TRANSFER_QTY);
                if (qty != data.TRANSFER_CONFIRM_QTY)
                {
                    throw new BusinessException(C.R(string.Format("转移单[{0}]行号[{1}]确认转移量不等于分配量", _transferId, data.LINE_ID)));
                }
                _invTransferService.UpdateTranferDetailToLotAttribute(m, data.TRANSFER_TO_LOT_ATTRIBUTE);
            }
        }

        /// <summary>
        /// An object counts as empty when it is null or when every property read through reflection
        /// is null. A non-nullable property, even one holding 0, is never null, so it makes the
        /// object count as not empty.
        /// </summary>
        public bool CheckToLotAttrIsEmpty(InvtransferDetailToData data)
        {
            if (data == null)
            {
                return true;
            } 
            
            foreach (PropertyInfo propertyInfo in ReflectionTool.GetPropertyInfosFromCache(data.GetType()))
            {
                if (propertyInfo.GetValue(data) != null)//只要其中一个属性有值,则说明不是空的
                {
                    return false;
                }
            }

            return true;
        }
    }
}
