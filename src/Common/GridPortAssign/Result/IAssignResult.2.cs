/*
 * Exposes grid port assignment results through a getter-only list property.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.GridPortAssign.Result
{
    public interface IAssignResult
    {
        List<AssignGridPortResult> AssingedResult { get; }
    }
}
