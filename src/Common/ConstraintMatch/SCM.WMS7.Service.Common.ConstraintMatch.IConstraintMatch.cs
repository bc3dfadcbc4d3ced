/*
 * SetDetails takes constraint detail rows. Match maps a list of class-typed items to a list, and
 * IsMatch checks one item.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ConstraintMatch
{
    public interface IConstraintMatch
    {
        void SetDetails(List<constraints_detail> details);
        List<T> Match<T>(List<T> data) where T : class;
        bool IsMatch<T>(T data) where T : class;
    }
}
