// Stand-in for another system of the suite (SCM.Contract.Common.Configration.Other), which can't be had: declared from its uses in src/.
using System.Collections.Generic;

namespace SCM.Contract.Common.Configration.Other
{
    public class Table
    {
        public string TableId { get; set; }
        public string TableName { get; set; }
        public List<Field> Fields { get; set; }
    }
}
