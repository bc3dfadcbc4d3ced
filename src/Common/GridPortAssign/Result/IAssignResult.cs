/*
 * Exposes the same read-only AssingedResult list that IGridPortAssignProcess declares.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.GridPortAssign.Result
{
    public interface IAssignResult
    {
        List<AssignGridPortResult> AssingedResult { get; }
    }
}
