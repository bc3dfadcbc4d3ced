using System.Collections.Generic;

namespace Quantum.FrameWorkCore.Query.Models
{
    /// <summary>The reply of the customs declaration interface: one entry response per declaration.</summary>
    public class Wgq_InterfaceResult
    {
        public List<global::SCM.WMS7.Model.Models.wEntryResponse> wEntryResponse { get; set; }
    }
}
