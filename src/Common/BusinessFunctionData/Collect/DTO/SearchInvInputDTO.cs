/*
 * Inventory search input that names an allocation rule by id and carries its detail rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect.DTO
{
    public class SearchInvInputDTO
    {
        public string RuleId { get; set; }

        public List<allocate_rule_detail> RuleDetials { get; set; }
    }
}
