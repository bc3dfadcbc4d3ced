/*
 * Init takes an inv_count_rule. Group returns string keys for a detail list, and GetDetails takes
 * one such key.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.InvCount.GenerateDetail.TaskDimension
{
    public interface IGenerateTaskDimension
    {
        void Init(inv_count_rule rule);
        List<string> Group(List<inv_count_detail> details);
        List<inv_count_detail> GetDetails(string groupKey);
    }
}
