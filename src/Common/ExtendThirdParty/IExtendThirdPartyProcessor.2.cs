/*
 * SetParams takes parameter generators; Execute takes a third-party setting and returns an untyped
 * object.
 */
using SCM.WMS7.Service.Common.ExtendThirdParty.DTO;

namespace SCM.WMS7.Service.Common.ExtendThirdParty
{
    public interface IExtendThirdPartyProcessor
    {
        void SetParams(params GenerateParams.IGenerateParams[] generateParams);
        object Execute(ExtendThirdPartySettingDTO setting);
    }
}
