/*
 * SetDetails takes either a constraint id or a detail list, each with an optional limitTables
 * sequence that is null by default. IsMatch checks one class-typed item.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ConstraintMatch
{
    public interface IConstraintMatchManager
    {
        void SetDetails(string constraintId, IEnumerable<string> limitTables = null);
        void SetDetails(List<constraints_detail> details, IEnumerable<string> limitTables = null);
        bool IsMatch<T>(T data) where T : class;
    }
}
