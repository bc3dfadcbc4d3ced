/*
 * Returns receipt detail Lpn edit DTOs from a single parameterless call.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailLpnProcess
{
    public interface IGenerateReceiptDetailLpnProcess
    {
        List<ReceiptDetailLpnEditDTO> GetProcessData();
    }
}
