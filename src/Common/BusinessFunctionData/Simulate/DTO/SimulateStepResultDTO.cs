/*
 * Outcome of one simulated step: its name, status, whether it was skipped and why, and its start
 * and end times.
 */
using System;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO
{
    public class SimulateStepResultDTO
    {
        public string StepName { get; set; }
        public SimulateStatus Status { set; get; }
        public bool IsSkipStep { set; get; }
        public DateTime Start { set; get; }
        public DateTime End { set; get; }
        public string SkipResult { set; get; }
    }
}
