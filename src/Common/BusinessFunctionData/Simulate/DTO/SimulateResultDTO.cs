/*
 * Result of one simulated function run, held as its list of step results.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO
{
    public class SimulateResultDTO
    {
        public List<SimulateStepResultDTO> StepResults { get; set; }
    }
}
