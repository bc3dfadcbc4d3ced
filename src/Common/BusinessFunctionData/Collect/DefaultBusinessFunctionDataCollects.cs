/*
 * Holds the collect of each function in one work context, plus the start times of steps taken from
 * collects that were restarted. Contains treats a placeholder as absent, so Add may overwrite it.
 * Restart copies each step's Start into dataCollectStarts before it removes the collect, so those
 * times outlive the removal, and GetStartDate reads them back.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using System;
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect
{
    public partial class DefaultBusinessFunctionDataCollects : IBusinessFunctionDataCollects
    {
        private IWmsWorkContext iocCotainer;

        /// <summary>
        /// Each value is either a real collect or a NotExistBusinessFunctionDataCollect
        /// placeholder. The two are told apart by their exact runtime type.
        /// </summary>
        private Dictionary<FunctionName, IBusinessFunctionDataCollect> dataCollects;

        /// <summary>
        /// Maps each function to step name and the Start recorded at the first Restart that saw
        /// that step. Neither Remove nor Restart clears it.
        /// </summary>
        private Dictionary<FunctionName, Dictionary<string, DateTime>> dataCollectStarts;
        public DefaultBusinessFunctionDataCollects(IWmsWorkContext iocCotainer)
        {
            this.iocCotainer = iocCotainer;
            this.dataCollects = new Dictionary<FunctionName, IBusinessFunctionDataCollect>();
            this.dataCollectStarts = new Dictionary<FunctionName, Dictionary<string, DateTime>>();
        }

        public bool Contains(FunctionName functionName)
        {
            return this.dataCollects.ContainsKey(functionName) && !this.IsNotExistCollect(functionName);
        }

        private bool IsNotExistCollect(FunctionName functionName)
        {
            // The comparison is on the exact type, so a subclass of the placeholder type would
            // count as a real collect.
            return this.dataCollects.ContainsKey(functionName) && this.dataCollects[functionName].GetType() == typeof(NotExistBusinessFunctionDataCollect);
        }

        public void Add(FunctionName functionName, IBusinessFunctionDataCollect dataCollect)
        {
            if (this.dataCollects.ContainsKey(functionName))
            {
                // A second real collect for the same function throws a BusinessException naming
                // the function.
                if (!this.IsNotExistCollect(functionName)) throw new BusinessException(string.Format("数据采集[{0}]已添加", functionName.GetDescription()));
                this.dataCollects[functionName] = dataCollect;
            }
            else
            {
            this.dataCollects.Add(functionName, dataCollect);
        }
        }

        public void Remove(FunctionName functionName)
        {
            if (this.dataCollects.ContainsKey(functionName)) this.dataCollects.Remove(functionName);
        }

        /// <summary>
        /// The collect of the function; a function not collected yet gets a NotExist placeholder
        /// (no steps), which a later Add replaces.
        /// </summary>
        public IBusinessFunctionDataCollect Get(FunctionName functionName)
        {
            if (!this.dataCollects.ContainsKey(functionName))
            {
                this.dataCollects.Add(functionName, new NotExistBusinessFunctionDataCollect { Name = functionName });
            }
            return this.dataCollects[functionName];
        }

        public void Restart(FunctionName functionName)
        {
            // Get never returns null here, because it inserts a placeholder for an unknown
            // function, which the Remove below drops again.
            var dataCollect = this.Get(functionName);
            if (dataCollect != null)
            {
                if (!this.dataCollectStarts.ContainsKey(functionName)) this.dataCollectStarts.Add(functionName, new Dictionary<string, DateTime>());
                var starts = this.dataCollectStarts[functionName];
                foreach (var step in dataCollect.StepNames)
                {
                    // Only the first recorded Start of each step is kept. Example: a step starts
                    // at 09:00 and is restarted, its new run starts at 09:10, and it is restarted
                    // again. GetStartDate still returns 09:00.
                    if (!starts.ContainsKey(step)) starts.Add(step, dataCollect.Get(step).Start);
                }
            }
            this.Remove(functionName);
        }

        public DateTime? GetStartDate(FunctionName functionName, string stepName)
        {
            if (this.dataCollectStarts.ContainsKey(functionName))
            {
                var starts = this.dataCollectStarts[functionName];
                // Null when the function was never restarted, or when the step was in none of its
                // restarts so far.
                if (starts.ContainsKey(stepName)) return starts[stepName];
            }
            return null;
        }
    }
}
