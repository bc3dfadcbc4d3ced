/*
 * SetParams takes any number of IGenerateParams, and Execute takes a setting DTO and returns an
 * untyped object.
 */
namespace SCM.WMS7.Service.Common.ExtendThirdParty
{
    public interface IExtendThirdPartyProcessor
    {
        void SetParams(params GenerateParams.IGenerateParams[] generateParams);

        object Execute(SCM.WMS7.Service.Common.ExtendThirdParty.DTO.ExtendThirdPartySettingDTO setting);
    }
}
