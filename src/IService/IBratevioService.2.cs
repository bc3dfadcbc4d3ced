/*
 * Declares outbound transfer operations: creating a transfer from an edit DTO with a status
 * condition that defaults to 10, batch confirmation and batch UDF updates by id list, filling an
 * owner name, and building history invoices from search parameters plus a separate SQL where
 * string.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Api;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.IService
{
    public interface IBratevioService
    {

        /// <summary>
        /// 创建出库单 
        /// </summary>
        /// <param name="data"></param>
        /// <param name="processStatus">生成出库单所需的状态条件，默认10过账后生成所需状态</param>
        /// <returns></returns>
        string SaveInvOtransfer(InvOtransferEditDTO data, int processStatus = 10);

        void BatchOtransferConfirm(List<string> otransferIds);
        void BatchUpdateOtransferUdf(List<string> otransferIds, UDFSettingDTO udfSetting);
        void FullOtransferOwnerName(string otransferId);
        void CreateHistoryInvoice(SearchParameters search,string sqlWhere);
    }
}
