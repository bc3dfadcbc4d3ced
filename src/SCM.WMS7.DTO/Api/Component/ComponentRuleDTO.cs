/*
 * Pairs a rule id string with its ComponentRuleType value.
 */
using SCM.WMS7.DTO.Enum.Component;
namespace SCM.WMS7.DTO.Api.Component
{
    public class ComponentRuleDTO
    {
        public string RuleId { get; set; }
        public ComponentRuleType RuleType { get; set; }
    }
}
