/*
 * CopyTo takes two guid strings, a business one and a type one.
 */
namespace SCM.WMS7.Service.Common.OwnerFlowSetting
{
    public interface ICopyOwnerFlowSetting
    {
        void CopyTo(string businessSysGuid, string typeSysGuid);
    }
}
