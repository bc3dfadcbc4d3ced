/*
 * Declares serial numbers and serial intercepts. Intercepts are batch-saved and their status
 * updated. The intercept process can run either on parameters set beforehand or on explicit
 * receipt arguments. Receipt serial history is processed in a batch, and single serial records can
 * be created, edited and deleted.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IInvSerialManagerService
    {
        List<SyncResult> BatchProcessDataSerialIntercept(List<SerialInterceptEditDTO> serialInterceptList);
        List<SyncResult> SerialInterceptUpdateStatus(List<string> guids, string status);
        /// <summary>
        /// The overload with no arguments works from what the service instance holds, such as the
        /// values given to SetParam.
        /// </summary>
        List<string> SerialInterceptProcess();
        void SetParam(List<string> serialNoList, string orderId, string orderType, List<string> skuIds, string ownerId, string optionType);
        /// <summary>
        /// Takes no arguments, so the count comes from the service instance.
        /// </summary>
        int SuccessCount();
        List<SyncResult> BatchProcessReceiptSerialHistory(List<ImportReceiptSerialDetailHistoryDTO> receiptSerialList, string receiptId);
        /// <summary>
        /// Gets its receipt, sku and serial list from the call rather than from SetParam.
        /// </summary>
        List<string> SerialInterceptProcess(string receiptId, string skuId, List<string> serialList);
        inv_serial Get(string guid);
        string Create(InvSerialEditDTO editDto);
        void Edit(InvSerialEditDTO editDto);
        void Delete(string guid);
    }
}
