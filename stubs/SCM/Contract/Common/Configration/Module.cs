// Stand-in for another system of the suite (SCM.Contract.Common.Configration), which can't be had: declared from its uses in src/.
using System.Collections.Generic;
using SCM.Contract.Common.Configration.Other;

namespace SCM.Contract.Common.Configration
{
    /// <summary>One module of the system and the tables it owns.</summary>
    public class Module
    {
        public string ModuleId { get; set; }
        public string ModuleName { get; set; }
        public List<Table> Tables { get; set; }
    }
}
