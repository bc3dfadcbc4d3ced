/*
 * Input for inventory allocation: a wave template plus per-order distribution info. The exceed
 * variant adds no members but is its own type.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Wave;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect.DTO
{
    public class AllocateInvInputDTO
    {
        public wave_template Template { get; set; }

        public List<WaveOrderDistributeInfo> DistributeInfos { get; set; }
    }

    public class ExceedAllocateInvInputDTO : AllocateInvInputDTO
    {
    }
}
