/*
 * Declares members, most taking an rpid string or an invoice or pos DTO and returning
 * DTO.Other.SyncResult. A few return a string or a list of query DTOs instead.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    public interface ITorbezaService
    {
            DTO.Other.SyncResult UpdateTorbezaFPInfo(ReturnInvoiceInfo fpdata);
            DTO.Other.SyncResult FPSubmit(SCM.WMS7.DTO.Query.InvoiceData data);
            DTO.Other.SyncResult FPSuccess(string rpid);
            string SerachPayment(string rpid);
            DTO.Other.SyncResult ZFSuccess(string rpid);
            DTO.Other.SyncResult CostInvoiceConfirmCharge(string rpid);
            DTO.Other.SyncResult CancelInvoice(ReturnInvoiceInfo data);
            DTO.Other.SyncResult SaveTallyData(string tallyman, List<string> personnelIds);
            /// <summary>
            /// isRelation defaults to "A", so callers that pass only tallyman get that value.
            /// </summary>
            List<PersonnelManageQueryDTO> GetPersonnelManageDatas(string tallyman, string isRelation = "A");
            List<TallymanDataQuery> GetTallymanDatas(string tallyman);
            DTO.Other.SyncResult GetSendPosData(PosInfo posInfo);
            DTO.Other.SyncResult ProssPosReturnData(PosInfo posInfo);
            /// <summary>
            /// Returns a plain string for a sysSettingId, not a SyncResult.
            /// </summary>
            string GetPosPayUrl(string sysSettingId);


    }
}
