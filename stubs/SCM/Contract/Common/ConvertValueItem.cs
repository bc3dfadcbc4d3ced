// Stand-in for another system of the suite (SCM.Contract.Common, the suite's shared contracts), which can't be
// had: declared from its uses in src/. One property of an entity whose stored codes a client wants as display
// texts; ConvertValues carries the code -> text pairs back.
using System.Collections.Generic;

namespace SCM.Contract.Common
{
    public class ConvertValueItem
    {
        public string EntityClassName { get; set; }
        public string PropertyName { get; set; }
        public Dictionary<string, string> ConvertValues { get; set; }
    }
}
