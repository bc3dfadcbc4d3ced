/*
 * Init takes an inv_random_count_rule. Group and GroupItems both turn a detail list into a list of
 * detail lists.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.InvCount.Random.RandomDimension
{
    public interface IRandomDimension
    {
        void Init(inv_random_count_rule rule);
        List<List<inv_count_detail>> Group(List<inv_count_detail> details);
        List<List<inv_count_detail>> GroupItems(List<inv_count_detail> details);
    }
}
