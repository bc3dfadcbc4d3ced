/*
 * Result of splitting orders into waves. Each entry carries a wave id, the order ids it holds, and
 * the order ids listed as removed.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect.DTO
{
    public class SplitAndCreateWaveOutputDTO
    {
        public List<SplitAndCreateWaveDTO> Waves { get; set; }
    }

    public class SplitAndCreateWaveDTO
    {
        public string WaveId { get; set; }

        public List<string> OrderIds { get; set; }

        public List<string> RemoveOrderIds { get; set; }
    }
}
