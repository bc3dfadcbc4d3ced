/*
 * Declares a push job. SetParam takes owner ids, page size, target URL, two warehouse configs and
 * a token. BuildPushDatas prepares the records, PushDatas sends them, and GetState returns a state
 * string.
 */
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Customization.LF;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.SyncLFQrDatas
{
    public interface SyncLFQRDataInterface
    {
        void SetParam(List<string> ownerIds, int pushPageSize, string pushUrl, WHConfigQueryDTO _dataWh, WHConfigQueryDTO _qrWh, string token);

        List<SyncLFQRPushDataClass> BuildPushDatas();

        void PushDatas();

        string GetState();
    }
}
