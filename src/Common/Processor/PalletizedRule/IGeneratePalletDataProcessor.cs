/*
 * Init takes receipt details either with a decimal quantity per detail or without one, and the
 * parameterless Generate returns receipt detail LPN edit DTOs.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.PalletizedRule
{
    public interface IGeneratePalletDataProcessor
    {
        void Init(Dictionary<receipt_detail, decimal> detailQtys);
        void Init(List<receipt_detail> details);
        List<ReceiptDetailLpnEditDTO> Generate();
    }
}
