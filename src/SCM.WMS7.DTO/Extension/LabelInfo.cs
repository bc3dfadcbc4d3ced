/*
 * Pairs a label edit DTO with its label generation rule DTO.
 */
using SCM.WMS7.DTO.Edit;
namespace SCM.WMS7.DTO.Extension
{
    public class LabelInfo
    {
        public LabelEditDTO Label { get; set; }
        public LabelGenerateRuleEditDTO Rule { get; set; }
    }
}
