/*
 * Options for an allocation run, holding a rotation rule id.
 */
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO {
    public class AllocateOptions {
        public string RotationRuleId { get; set; }
    }
}
