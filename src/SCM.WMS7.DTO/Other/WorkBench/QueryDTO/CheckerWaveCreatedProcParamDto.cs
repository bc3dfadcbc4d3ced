/*
 * Pairs an integer SubId with a list of string keys; keys stays null until a list is assigned.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other.WorkBench.QueryDTO
{
    public class CheckerWaveCreatedProcParamDto
    {
        public int SubId { get; set; }
        public List<string> keys { get; set; }
    }
}
