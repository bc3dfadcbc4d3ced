// Stand-in for another system of the suite (SCM.Contract.Common.Configration), which can't be had: declared from its uses in src/.
using System.Collections.Generic;

namespace SCM.Contract.Common.Configration
{
    /// <summary>The system's modules, each with its tables, as the configuration system reads them.</summary>
    public class SysModule
    {
        public List<Module> Modules { get; set; }
    }
}
