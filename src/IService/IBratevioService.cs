/*
 * Declares operations on external transfer orders. A single order is saved from an edit DTO
 * together with a status, whose default is 10. Confirming and setting user-defined fields work on
 * a list of order ids. Filling the owner name works on one id. Invoice history is built from a
 * search.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IBratevioService
    {
        /// <summary>
        /// 保存外部移库单数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="processStatus">移库单的当前状态</param>
        /// <returns></returns>
        string SaveInvOtransfer(InvOtransferEditDTO data, int processStatus = 10);

        void BatchOtransferConfirm(List<string> otransferIds);

        void BatchUpdateOtransferUdf(List<string> otransferIds, UDFSettingDTO udfSetting);

        void FullOtransferOwnerName(string otransferId);

        /// <summary>
        /// Takes both structured search parameters and a separate SQL where string. The signature
        /// does not show how the two are combined.
        /// </summary>
        void CreateHistoryInvoice(SearchParameters search, string sqlWhere);
    }
}
