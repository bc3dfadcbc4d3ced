/*
 * Carries settings for a one-step batch inventory transfer: document type, template, sorting rule,
 * and concurrency and exclusive flags as strings, plus a list of line ids.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public class InvTransferBatchOneStepPara
    {
        public string AllowExecuteConcurrently { get; set; }
        public string DocType { get; set; }
        public string ExclusiveFlag { get; set; }
        public string InvSortingRule { get; set; }
        public List<decimal> LineIdList { get; set; }
        public string TemplateId { get; set; }
    }
}
