/*
 * Groups inventory count details under a count rule: Group returns group keys, and GetDetails
 * returns the details for one key.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.InvCount.GenerateDetail.TaskDimension
{
    public interface IGenerateTaskDimension
    {
        void Init(inv_count_rule rule);

        List<string> Group(List<inv_count_detail> details);

        List<inv_count_detail> GetDetails(string groupKey);
    }
}
