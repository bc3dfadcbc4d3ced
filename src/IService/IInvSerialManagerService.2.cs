/*
 * Declares serial interception and serial record maintenance. SetParam stores serial numbers,
 * order, SKUs, owner and option type on the instance. The parameterless SerialInterceptProcess and
 * SuccessCount take no input, so they rely on that stored state. The other SerialInterceptProcess
 * overload takes receipt, SKU and serial list directly.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.QueryBuilder;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IInvSerialManagerService
    {
        List<SyncResult> BatchProcessDataSerialIntercept(List<SerialInterceptEditDTO> serialInterceptList);

        /// <summary>
        /// 变更截拦数据状态
        /// </summary>
        /// <param name="guids"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        List<SyncResult> SerialInterceptUpdateStatus(List<string> guids, string status);

        /// <summary>
        /// Parameterless overload: SetParam must run first on the same instance to supply its
        /// input.
        /// </summary>
        List<string> SerialInterceptProcess();
        void SetParam(List<string> serialNoList, string orderId, string orderType, List<string> skuIds, string ownerId, string optionType);
        int SuccessCount();
        List<SyncResult> BatchProcessReceiptSerialHistory(List<ImportReceiptSerialDetailHistoryDTO> receiptSerialList, string receiptId);
        List<string> SerialInterceptProcess(string receiptId, string skuId, List<string> serialList);

        inv_serial Get(string guid);
        string Create(InvSerialEditDTO editDto);
        void Edit(InvSerialEditDTO editDto);
        void Delete(string guid);
    }
}
