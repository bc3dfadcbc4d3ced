// Stand-in for another system of the suite (SCM.Contract.Common.WMS7.Other), which can't be had: declared from its uses in src/.
// Marks an enum member; the enum lists leave out the members marked IsIgnore.
using System;

namespace SCM.Contract.Common.WMS7.Other
{
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumAttribute : Attribute
    {
        public bool IsIgnore { get; set; }
    }
}
