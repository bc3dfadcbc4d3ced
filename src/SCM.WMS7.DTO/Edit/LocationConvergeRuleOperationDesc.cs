/*
 * Holds one operation name constant whose value equals its own name.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LocationConvergeRuleOperationDesc
    {
        public const string LocationConvergeRuleAddDetail = "LocationConvergeRuleAddDetail";
    }
}
