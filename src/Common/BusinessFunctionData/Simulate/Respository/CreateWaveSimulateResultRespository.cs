/*
 * Reads cached CreateWave simulation results. Step outputs are typed only for SearchOrder and
 * SplitAndCreate. Statistics, part errors and any other step name yield null. It never sets an
 * extra id, so its keys leave that segment empty.
 */
using System;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO;
using Quantum.Framework;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect.DTO;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.Respository
{
    public class CreateWaveSimulateResultRespository : SimulateFunctionResultRespositoryBase
    {
        public CreateWaveSimulateResultRespository(IWmsWorkContext unity)
            : base(unity)
        { }

        public override SCM.WMS7.DTO.Enum.FunctionName FunctionName
        {
            get { return SCM.WMS7.DTO.Enum.FunctionName.CreateWave; }
        }

        public override object GetStatisticalResult(string id)
        {
            return null;
        }

        public override object GetStepOutput(string id, string stepName)
        {
            // Each step's output is read back with its own type. It must have been saved under the
            // same id and step name, as a value of that type.
            switch (stepName)
            {
                case "SearchOrder":
                    return Get<int>(this.GetStepOutputResultKey(id, stepName));
                case "SplitAndCreate":
                    return Get<SplitAndCreateWaveOutputDTO>(this.GetStepOutputResultKey(id, stepName));
                default:
                    return null;
            }
        }

        public override object GetStepPartErrors(string id, string stepName)
        {
            return null;
        }
    }
}
