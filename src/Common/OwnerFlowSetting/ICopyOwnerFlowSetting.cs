/*
 * Copies owner flow settings to a target identified by business and type guids.
 */
namespace SCM.WMS7.Service.Common.OwnerFlowSetting
{
    public interface ICopyOwnerFlowSetting
    {
        void CopyTo(string businessSysGuid, string typeSysGuid);
    }
}
