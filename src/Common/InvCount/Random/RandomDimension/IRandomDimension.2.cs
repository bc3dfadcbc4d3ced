/*
 * Init takes a random count rule; Group and GroupItems each split inventory count details into a
 * list of lists.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.InvCount.Random.RandomDimension
{
    public interface IRandomDimension
    {
        void Init(inv_random_count_rule rule);

        List<List<inv_count_detail>> Group(List<inv_count_detail> details);

        List<List<inv_count_detail>> GroupItems(List<inv_count_detail> details);
    }
}
