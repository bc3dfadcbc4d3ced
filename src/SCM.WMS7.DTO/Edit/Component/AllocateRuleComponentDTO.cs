/*
 * Pairs an allocation rule with a component; global:: resolves ComponentDTO from the root
 * namespace, not from the enclosing Edit.Component one.
 */
using SCM.WMS7.DTO.Api.Component;
namespace SCM.WMS7.DTO.Edit.Component
{
    public class AllocateRuleComponentDTO
    {
        public global::SCM.WMS7.DTO.Api.Component.ComponentDTO Component { get; set; }
        public AllocateRuleEditDTO Rule { get; set; }
    }
}
