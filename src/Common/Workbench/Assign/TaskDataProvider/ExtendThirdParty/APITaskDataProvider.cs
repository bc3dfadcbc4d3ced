/*
 * Gets the order ids to load from a REST API configured on the rule line, sending the rule's
 * module and reading OrderIds from the response; ExtendDataProviderBase then turns those ids into
 * tasks.
 */
using SCM.WMS7.Service.Common.Cache.Rule;
using System.Collections.Generic;
using Quantum.Applications.Infrastructure.DataValue;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider.ExtendThirdParty
{
    public class APITaskDataProvider : ExtendDataProviderBase
    {
        private RestAPIDataValue restAPI;
        public APITaskDataProvider(IWorkstationAssignmentRuleRelatedData ruleRelatedData, RestAPIDataValue restAPI) : base(ruleRelatedData)
        {
            this.restAPI = restAPI;
        }

        protected override List<string> GetOrderIds()
        {
            this.restAPI.Init(this.ruleDetail.API_ADDRESS);
            this.restAPI.SetRequest<TaskAssignAPIParams>(new TaskAssignAPIParams() { Module=Rule.MODULE});
            this.restAPI.SetResponse(typeof(TaskAssignAPIResponse));
          // A response that is not a TaskAssignAPIResponse, or has no OrderIds, gives null, which
          // the base treats as no tasks.
          return (restAPI.GetValue() as TaskAssignAPIResponse)?.OrderIds;
        }
    }

    public class TaskAssignAPIParams : Quantum.Applications.Infrastructure.DataValue.DTO.ICallApiRequest
    {
        public string Module { get; set; }
    }

    public class TaskAssignAPIResponse
    {
        public List<string> OrderIds { get; set; }
    }
}
