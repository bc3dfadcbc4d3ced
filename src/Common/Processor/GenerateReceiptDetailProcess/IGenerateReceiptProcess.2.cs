/*
 * Set up with one string key, then yields the receipt header and its detail, detail Lpn and detail
 * history edit DTOs through separate getters.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess
{
    public interface IGenerateReceiptProcess
    {
        void Init(string key);
        
        ReceiptEditDTO GetReceiptProcessData();

        List<ReceiptDetailEditDTO> GetReceiptDetailProcessData();

        List<ReceiptDetailLpnEditDTO> GetReceiptDetailLpnProcessData();

        List<ReceiptDetailHistoryEditDTO> GetReceiptDetailHistoryProcessData();
    }
}
