/*
 * Has three values numbered 0, 1 and 2 in declared order. An unset value therefore equals
 * NoCodeRuleSettingsFound, not Allowed.
 */
namespace SCM.WMS7.DTO.Api.SonyApi.V31.BPMDeliveryManage
{
    public enum ForceReceivingCodeType
    {
        NoCodeRuleSettingsFound,
        Allowed,
        NotAllowed,
    }
}
