/*
 * Base for simulation calculations: a subclass runs Calculate and turns what the data collector
 * recorded into a SimulateResultDTO. Each instance carries one lazily created GUID as its run id
 * and receives its data collect factory through SetDataCollectFactory. GenerateResult maps each
 * named step's recorded data to a status in a fixed order of precedence.
 */
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    public abstract class SimulateResultProcessBase : ISimulateResultProcess, IHasDataCollect
    {
        private string id;
        private IBusinessFunctionDataCollectFactory dataCollectFactory;

        protected IBusinessFunctionDataCollectFactory DataCollectFactory => dataCollectFactory;
        protected IWmsWorkContext iocCotainer;

        public abstract void Calculate();
        protected SimulateResultProcessBase(IWmsWorkContext iocCotainer)
        {
            this.iocCotainer = iocCotainer;
        }

        /// <summary>
        /// Created on first read and then fixed for the instance, so every caller sees the same id.
        /// </summary>
        public string UniqueId
        {
            get
            {
                if (string.IsNullOrEmpty(id))
                {
                    id = GenerateId();
                }
                return id;
            }
        }

        public void SetDataCollectFactory(IBusinessFunctionDataCollectFactory dataCollectFactory)
        {
            this.dataCollectFactory = dataCollectFactory;
        }

        private string GenerateId()
        {
            return CommonMethod.GenerateGUID();
        }

        /// <summary>
        /// Produces one step result per name, in the order given; passing no names gives an empty
        /// StepResults list.
        /// </summary>
        protected SimulateResultDTO GenerateResult(IBusinessFunctionDataCollect dataCollect, params string[] stepNames)
        {
            SimulateResultDTO result = new SimulateResultDTO()
            {
                StepResults = new List<SimulateStepResultDTO>()
            };
            foreach (var stepName in stepNames)
            {
                result.StepResults.Add(GenerateResult(dataCollect.Name, stepName, dataCollect.Get(stepName)));
            }
            return result;
        }
        protected SimulateStepResultDTO GenerateResult(FunctionName functionName, string stepName, IBusinessFunctionStepDataCollect step)
        {
            SimulateStepResultDTO stepResult = new SimulateStepResultDTO()
            {
                StepName = stepName,
            };
            if (step != null)
            {
                stepResult.Start = step.Start;
                // A step with no end time yet is closed at the current time, so the result always
                // has an end.
                stepResult.End = step.End ?? System.DateTime.Now;
                stepResult.IsSkipStep = step.IsSkipStep;
                // The checks run in order: a skip reason wins over everything, then a plain skip
                // flag, then partial errors. For example, a step with both a skip reason and part
                // errors reports Skiped, not Error.
                if (!string.IsNullOrEmpty(step.SkipReason))
                {
                    stepResult.Status = SimulateStatus.Skiped;
                    stepResult.SkipResult = step.SkipReason;
                }
                else if (stepResult.IsSkipStep)
                {
                    stepResult.Status = SimulateStatus.NotInSimulated;
                }
                else if(step.HasPartError)
                {
                    stepResult.Status = SimulateStatus.Error;
                }
                else
                {
                    stepResult.Status = SimulateStatus.Succeed;
                }
            }
            else
            {
                // A step the collector never recorded counts as not simulated.
                stepResult.Status = SimulateStatus.NotInSimulated;
            }
            return stepResult;
        }

        protected virtual List<string> GenerateResults(FunctionName functionName,IBusinessFunctionStepDataCollect step)
        {
            // Returns an empty list unless a subclass overrides it.
            return new List<string>();
        }

        protected string BuildStepDetailResult(IBusinessFunctionStepDataCollect step)
        {
            // Doubled braces are literal, so a step named Allocate gives "{Allocate}".
            return $"{{{step.StepName}}}";
        }
    }
}
