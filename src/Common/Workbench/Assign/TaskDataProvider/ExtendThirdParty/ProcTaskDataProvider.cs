/*
 * Gets the order ids to load from a stored procedure named on the rule line, passing the rule's
 * module as its parameter, and reads the result as a comma-separated id list.
 */
using SCM.WMS7.Service.Common.Cache.Rule;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications.Infrastructure.DataValue.Attributes;
using Quantum.Applications.Infrastructure.DataValue.DTO;
using Quantum.Applications.Infrastructure.DataValue;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider.ExtendThirdParty
{
    public class ProcTaskDataProvider : ExtendDataProviderBase
    {
        private CustomizedProcDataValue customized;
        public ProcTaskDataProvider(IWorkstationAssignmentRuleRelatedData ruleRelatedData, CustomizedProcDataValue customized) : base(ruleRelatedData)
        {
            this.customized = customized;
        }
   

        protected override List<string> GetOrderIds()
        {
            this.customized.Init(this.ruleDetail.PROC_NAME,new TaskAssignProcParams() { 
            Module=base.Rule.MODULE
            });
          // E.g. a result of "A,B" gives two ids; a null result gives an empty list, so the base
          // runs no search.
          var orderIds= customized.GetValue()?.ToString().Split(',').ToList();
            if (orderIds == null)
            {
                orderIds = new List<string>();
            }
            return orderIds;
        }

        public class TaskAssignProcParams : ICustomizedProcParams
        {
            /// <summary>
            /// Position 1 in the procedure's parameters.
            /// </summary>
            [CustomizedProcParam(1)]
            public string Module { get; set; }
           
        }
    }
}
