/*
 * Rotation variant of the base rounds. Users with the earliest EXECUTE_COMPLETE_DATE come first
 * and users without one come last, then assign sequence and user id decide. Among equally loaded
 * users, the one who finished earlier is served first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.TaskAssign.Privide;

namespace SCM.WMS7.Service.Common.TaskAssign.Mode
{
    public class DynamicRotationAssignment: AssignTaskModeBase
    {
        protected override List<user_lisense_detail> SortUser(IEnumerable<user_lisense_detail> users)
        {
            return users.OrderBy(n => n.EXECUTE_COMPLETE_DATE == null ? DateTime.MaxValue : n.EXECUTE_COMPLETE_DATE.Value)
                .ThenBy(n => n.TASK_ASSIGN_SEQUENCE == null ? -1 : n.TASK_ASSIGN_SEQUENCE.Value)
                .ThenBy(n => n.USER_ID)
                .ToList();
        }
    }
}
