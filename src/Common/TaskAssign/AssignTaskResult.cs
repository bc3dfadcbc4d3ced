/*
 * Pairs a user with the ids of the tasks given to them; the assignment mode yields these, and each
 * is saved and collected in TaskAssignProcess.Data.
 */
using System.Collections.Generic;
using SCM.WMS7.Dictionary.OrCondition;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.TaskAssign;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.TaskAssign;

namespace SCM.WMS7.Service.Common.TaskAssign
{
#pragma warning disable CRR0035
    public class AssignTaskResult
    {
        public user_lisense_detail User { get; set; }
        public List<string> TaskIds { get; set; }
    }
#pragma warning restore CRR0035
}
