/*
 * Describes one step by number and text, plus complete and part statuses with two flags saying
 * whether each status is present.
 */
namespace SCM.WMS7.DTO.Other
{
    public class CustomizedOptional
    {
        public string CompleteStatus { get; set; }
        public bool HasPartStaus { get; set; }
        public bool HasStaus { get; set; }
        public string Id { get; set; }
        public string PartStatus { get; set; }
        public int StepCode { get; set; }
        public string StepDescr { get; set; }
    }
}
