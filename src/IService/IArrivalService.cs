/*
 * Arrival handling: Init takes a receipt id, SetOrder takes a receipt row, BatchExecute takes a
 * DTO list, and Execute takes nothing.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IArrivalService
    {
        void Init(string receiptid);
        void SetOrder(receipt order);
        void BatchExecute(List<ReceiptEditDTO> datas);
        void Execute();
    }
}
