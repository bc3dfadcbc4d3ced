/*
 * SetParam takes owners, page size, push URL, two warehouse configs and a token. The interface
 * then builds push data, pushes it, and reports its state as a string.
 */
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskProcessor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.SyncLFQrDatas
{
    public interface SyncLFQRDataInterface
    {
        void SetParam(List<string> ownerIds, int pushPageSize,string pushUrl, WHConfigQueryDTO _dataWh, WHConfigQueryDTO _qrWh, string token);

        List<SyncLFQRPushDataClass> BuildPushDatas();

        void PushDatas();

        string GetState();
    }
}
